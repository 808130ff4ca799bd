/*
 * Switches the active player rig one change at a time. ActivateRig creates a RigChangeOperation
 * and starts a coroutine that first turns the current rig off and then turns the requested rig on.
 * Each step goes through the activator a subclass supplies, or through plain SetActive when none
 * is given. CurrentState tracks the phase, and CurrentRig is null between the two steps while the
 * transition camera covers the gap. Callers follow progress through the operation's completed
 * event or IsComplete, and through rigChangeStarted and rigChanged.
 */
using System;
using Melritec;
using Spaces.PlayerRig;
using UnityEngine;

namespace Spaces
{
    public abstract class SpacesRigManagerBase : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("This camera is active during the transition between two rigs, " +
            "so that there is always one active camera.")]
        private Camera _transitionCamera;

        /// <summary>
        /// Non-null while a coroutine-driven change is running; it is the guard against overlapping
        /// changes.
        /// </summary>
        protected RigChangeOperation _currentChangeOperation;

        public delegate void RigChangeEventHandler(object sender, RigChangedEventArgs e);
        
        public enum State
        {
            Idle,
            DeactivateRig,
            ActivateRig
        }

        public event RigChangeEventHandler rigChangeStarted;
        public event RigChangeEventHandler rigChanged;

        public SpacesPlayerRigType CurrentRigType
        {
            get { 
                // Reports None when no rig is active, which includes the middle of a change while
                // CurrentRig is null.
                if (CurrentRig == null)
                    return SpacesPlayerRigType.None;

                return CurrentRig.RigType; 
            }
        }

        public SpacesPlayerRig CurrentRig { get; protected set; }

        public IPlayerRigActivator CurrentActivator { get; protected set; }

        public State CurrentState { get; protected set; }

        public virtual RigChangeOperation ActivateRig(SpacesPlayerRig rig)
        {
            // A second request while one runs is refused, and the running operation is returned,
            // so the caller ends up waiting on the earlier change rather than its own.
            if (_currentChangeOperation != null)
            {
                Debug.LogError("Rig change already in progress. Wait until it is complete, before calling ActivateRig again.", this);
                return _currentChangeOperation;
            }

            var changeOp = new RigChangeOperation(CurrentRig, rig);

            // Same rig: the operation is completed before it is returned, so its completed event
            // has already fired with no subscriber; callers should check IsComplete.
            if (rig == CurrentRig)
            {
                changeOp.Complete();
                return changeOp;
            }

            _currentChangeOperation = changeOp;

            StartCoroutine(ActivateRigRoutine(_currentChangeOperation));
            return _currentChangeOperation;
        }

        /// <summary>
        /// Gets called with null when there is no current rig or the target is null, so
        /// implementations must accept null; a null result falls back to SetActive.
        /// </summary>
        public abstract IPlayerRigActivator GetActivator(SpacesPlayerRig rig);

        private System.Collections.IEnumerator ActivateRigRoutine(RigChangeOperation changeOp)
        {
            var rigChangedEventArgs = new RigChangedEventArgs(changeOp.PreviousRig, changeOp.NextRig);
            CurrentState = State.DeactivateRig;

            rigChangeStarted?.Invoke(this, rigChangedEventArgs);

            if (_transitionCamera != null)
            {
                _transitionCamera.gameObject.SetActive(true);
            }

            CurrentActivator = GetActivator(CurrentRig);
            if (CurrentRig != null)
            {
                if (CurrentActivator != null)
                {
                    // The routine waits for the activator's own coroutine to finish before it
                    // moves on.
                    yield return CurrentActivator.DeactivateRig(CurrentRig);
                }
                else
                {
                    CurrentRig.gameObject.SetActive(false);
                }

            }

            CurrentRig = null;

            CurrentActivator = GetActivator(changeOp.NextRig);
            CurrentState = State.ActivateRig;

            // A null next rig ends with no rig active and CurrentRigType None.
            if (changeOp.NextRig != null)
            {
                if (CurrentActivator != null)
                {
                    yield return CurrentActivator.ActivateRig(changeOp.NextRig, changeOp.PreviousRig);
                }
                else
                {
                    changeOp.NextRig.gameObject.SetActive(true);
                }
            }
            
            CurrentRig = changeOp.NextRig;

            CurrentState = State.Idle;

            if (_transitionCamera != null)
            {
                _transitionCamera.gameObject.SetActive(false);
            }

            // The operation completes before _currentChangeOperation is cleared, so an ActivateRig
            // call from a completed handler is refused; handlers of rigChanged, which is raised
            // last, can start a new change.
            _currentChangeOperation.Complete();
            _currentChangeOperation = null;

            rigChanged?.Invoke(this, rigChangedEventArgs);
        }

        public class RigChangeOperation
        {
            public event Action<RigChangeOperation> completed;

            public SpacesPlayerRig PreviousRig { get; }
            public SpacesPlayerRig NextRig { get; }
            public bool IsComplete { get; private set; }

            public RigChangeOperation(SpacesPlayerRig previousRig, SpacesPlayerRig nextRig)
            {
                PreviousRig = previousRig;
                NextRig = nextRig;
                IsComplete = false;
            }

            public void Complete()
            {
                IsComplete = true;
                completed?.Invoke(this);
            }
        }

        public class RigChangedEventArgs
        {
            public SpacesPlayerRig PreviousRig { get; }
            public SpacesPlayerRig NextRig { get; }

            public RigChangedEventArgs(SpacesPlayerRig previousRig, SpacesPlayerRig nextRig)
            {
                PreviousRig = previousRig;
                NextRig = nextRig;
            }
        }
    }
}
