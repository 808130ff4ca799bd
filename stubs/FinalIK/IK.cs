// Stand-in for RootMotion Final IK (RootMotion.FinalIK): the IK component base and the solvers' settings; no solving.
using UnityEngine;

namespace RootMotion.FinalIK
{
    /// <summary>An IK component: holds its solver. The stand-in poses no bones; the solver's post-update hook is called after each LateUpdate, as Final IK calls it after solving.</summary>
    public abstract class IK : MonoBehaviour
    {
        public abstract IKSolver GetIKSolver();

        void LateUpdate()
        {
            IKSolver solver = GetIKSolver();
            if (solver != null && solver.OnPostUpdate != null) solver.OnPostUpdate();
        }
    }

    /// <summary>The settings every solver has.</summary>
    public class IKSolver
    {
        public delegate void UpdateDelegate();

        /// <summary>Called after each solver update.</summary>
        public UpdateDelegate OnPostUpdate;

        public float IKPositionWeight = 1f;
    }

    /// <summary>The VRIK solver's settings, by body part.</summary>
    public class IKSolverVR : IKSolver
    {
        public bool plantFeet = true;
        public Spine spine = new Spine();
        public Arm leftArm = new Arm();
        public Arm rightArm = new Arm();
        public Leg leftLeg = new Leg();
        public Leg rightLeg = new Leg();
        public Locomotion locomotion = new Locomotion();

        /// <summary>Final IK drops the solved pose here after a teleport; nothing is solved in the stand-in, so nothing changes.</summary>
        public void Reset()
        {
        }

        public class Spine
        {
            public Transform headTarget;
            public float headClampWeight = 0.6f;
            public float maintainPelvisPosition = 0.2f;
            public float bodyPosStiffness = 0.55f;
            public float bodyRotStiffness = 0.1f;
            public float neckStiffness = 0.2f;
        }

        public class Arm
        {
            public enum ShoulderRotationMode
            {
                YawPitch,
                FromTo,
            }

            public Transform target;
            public float positionWeight = 1f;
            public float rotationWeight = 1f;
            public ShoulderRotationMode shoulderRotationMode = ShoulderRotationMode.YawPitch;
            public float shoulderRotationWeight = 1f;
            public float shoulderTwistWeight = 1f;
            public float shoulderYawOffset = 45f;
            public float shoulderPitchOffset = -30f;
            public Vector3 wristToPalmAxis = Vector3.zero;
            public Vector3 palmToThumbAxis = Vector3.zero;
            public AnimationCurve stretchCurve = new AnimationCurve();
        }

        public class Leg
        {
            public Transform target;
            public AnimationCurve stretchCurve = new AnimationCurve();
        }

        public class Locomotion
        {
            public float footDistance = 0.3f;
            public float stepThreshold = 0.4f;
            public Vector3 offset;
        }
    }

    /// <summary>The arm solver of ArmIK: a chain and the VRIK arm settings.</summary>
    public class IKSolverArm : IKSolver
    {
        public float IKRotationWeight = 1f;
        public IKSolverVR.Arm arm = new IKSolverVR.Arm();

        public Transform chest;
        public Transform shoulder;
        public Transform upperArm;
        public Transform forearm;
        public Transform hand;
        public Transform root;

        public void SetChain(Transform chest, Transform shoulder, Transform upperArm, Transform forearm, Transform hand, Transform root)
        {
            this.chest = chest;
            this.shoulder = shoulder;
            this.upperArm = upperArm;
            this.forearm = forearm;
            this.hand = hand;
            this.root = root;
        }
    }

    /// <summary>One arm's IK.</summary>
    public class ArmIK : IK
    {
        public IKSolverArm solver = new IKSolverArm();

        public override IKSolver GetIKSolver()
        {
            return solver;
        }
    }
}
