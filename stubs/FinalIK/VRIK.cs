// Stand-in for RootMotion Final IK's VRIK and VRIKCalibrator: bone references found by name, targets set by calibration; no solving.
using UnityEngine;

namespace RootMotion.FinalIK
{
    public class VRIK : IK
    {
        [System.Serializable]
        public class References
        {
            public Transform root;
            public Transform pelvis;
            public Transform spine;
            public Transform chest;
            public Transform neck;
            public Transform head;
            public Transform leftShoulder;
            public Transform leftUpperArm;
            public Transform leftForearm;
            public Transform leftHand;
            public Transform rightShoulder;
            public Transform rightUpperArm;
            public Transform rightForearm;
            public Transform rightHand;
            public Transform leftThigh;
            public Transform leftCalf;
            public Transform leftFoot;
            public Transform leftToes;
            public Transform rightThigh;
            public Transform rightCalf;
            public Transform rightFoot;
            public Transform rightToes;
        }

        public References references = new References();
        public IKSolverVR solver = new IKSolverVR();

        public override IKSolver GetIKSolver()
        {
            return solver;
        }

        /// <summary>
        /// Finds the humanoid bones below this object by their usual names (Mixamo and Ready
        /// Player Me skeletons: Hips, Spine, Spine1/Spine2, Neck, Head, LeftShoulder, LeftArm,
        /// LeftForeArm, LeftHand, LeftUpLeg, LeftLeg, LeftFoot, LeftToeBase and the right side);
        /// a bone that is not there stays null. Final IK reads the Animator's humanoid avatar
        /// instead, which the engine stand-in does not have.
        /// </summary>
        public void AutoDetectReferences()
        {
            Transform t = transform;
            references = new References
            {
                root = t,
                pelvis = Find(t, "Hips"),
                spine = Find(t, "Spine"),
                chest = Find(t, "Spine2") ?? Find(t, "Spine1"),
                neck = Find(t, "Neck"),
                head = Find(t, "Head"),
                leftShoulder = Find(t, "LeftShoulder"),
                leftUpperArm = Find(t, "LeftArm"),
                leftForearm = Find(t, "LeftForeArm"),
                leftHand = Find(t, "LeftHand"),
                rightShoulder = Find(t, "RightShoulder"),
                rightUpperArm = Find(t, "RightArm"),
                rightForearm = Find(t, "RightForeArm"),
                rightHand = Find(t, "RightHand"),
                leftThigh = Find(t, "LeftUpLeg"),
                leftCalf = Find(t, "LeftLeg"),
                leftFoot = Find(t, "LeftFoot"),
                leftToes = Find(t, "LeftToeBase"),
                rightThigh = Find(t, "RightUpLeg"),
                rightCalf = Find(t, "RightLeg"),
                rightFoot = Find(t, "RightFoot"),
                rightToes = Find(t, "RightToeBase"),
            };
        }

        static Transform Find(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == name || child.name.EndsWith(":" + name)) return child;
                Transform found = Find(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }

    public static class VRIKCalibrator
    {
        /// <summary>
        /// Makes the head and hand targets: a child of each anchor at the given offsets (rotation
        /// offsets as Euler angles), set as the solver's head and hand targets. The scale factor
        /// is not used, since nothing is solved.
        /// </summary>
        public static void Calibrate(VRIK ik, Transform centerEyeAnchor, Transform leftHandAnchor, Transform rightHandAnchor,
            Vector3 centerEyePositionOffset, Vector3 centerEyeRotationOffset, Vector3 handPositionOffset, Vector3 handRotationOffset,
            float scaleMlp = 1f)
        {
            if (centerEyeAnchor != null)
            {
                ik.solver.spine.headTarget = MakeTarget("Head IK Target", centerEyeAnchor, centerEyePositionOffset, centerEyeRotationOffset);
            }
            if (leftHandAnchor != null)
            {
                ik.solver.leftArm.target = MakeTarget("Left Hand IK Target", leftHandAnchor, handPositionOffset, handRotationOffset);
            }
            if (rightHandAnchor != null)
            {
                Vector3 mirrored = new Vector3(-handPositionOffset.x, handPositionOffset.y, handPositionOffset.z);
                Vector3 mirroredRotation = new Vector3(handRotationOffset.x, -handRotationOffset.y, -handRotationOffset.z);
                ik.solver.rightArm.target = MakeTarget("Right Hand IK Target", rightHandAnchor, mirrored, mirroredRotation);
            }
        }

        static Transform MakeTarget(string name, Transform anchor, Vector3 positionOffset, Vector3 rotationOffset)
        {
            Transform target = anchor.Find(name);
            if (target == null)
            {
                target = new GameObject(name).transform;
                target.SetParent(anchor, false);
            }
            target.localPosition = positionOffset;
            target.localRotation = Quaternion.Euler(rotationOffset);
            return target;
        }
    }
}
