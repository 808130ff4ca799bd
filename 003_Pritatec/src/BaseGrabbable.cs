using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// Base of everything a controller can grab. The controller calls OnGrab and OnRelease and,
    /// while holding, GrabbedUpdate, GrabbedFixedUpdate and GrabbedOnBeforeRender.
    /// </summary>
    public abstract class BaseGrabbable : Interactable
    {
        public enum INTERACTIONBUTTON { Trigger, Grip, TriggerAndGrip }

        [Tooltip("The controller button that grabs and releases this object.")]
        public INTERACTIONBUTTON grabButton = INTERACTIONBUTTON.Trigger;

        public bool IsGrabbed { get; protected set; }

        [Tooltip("Event for when a controller grabs this object")]
        public event ControllerInteraction OnGrabbed;
        [Tooltip("Event for when a controller releases this object")]
        public event ControllerInteraction OnReleased;

        public virtual void OnGrab(SYLERIX_Controller c)
        {
            interactor = c;
            IsGrabbed = true;
            OnGrabbed?.Invoke(c, this);
        }

        /// <summary>
        /// Listeners still see the releasing controller in interactor; it is cleared afterwards.
        /// </summary>
        public virtual void OnRelease()
        {
            OnReleased?.Invoke(interactor, this);
            interactor = null;
            IsGrabbed = false;
        }

        /// <summary>
        /// Lets the holding controller release this object, as if its grab button came up.
        /// </summary>
        public void ReleaseFromInteractor()
        {
            if (interactor != null)
            {
                interactor.Release();
            }
        }

        public virtual void GrabbedUpdate()
        {
        }

        public virtual void GrabbedFixedUpdate()
        {
        }

        public virtual void GrabbedOnBeforeRender()
        {
        }
    }
}
