// Stand-in for RootMotion Final IK's TwistRelaxer and TwistSolver: the setup the files make; no twisting.
using UnityEngine;

namespace RootMotion.FinalIK
{
    public class TwistRelaxer : MonoBehaviour
    {
        public IK ik;
        public TwistSolver[] twistSolvers = new TwistSolver[0];
    }

    [System.Serializable]
    public class TwistSolver
    {
        public Transform transform;
        public Transform parent;
        public Transform[] children = new Transform[0];

        bool initiated;

        /// <summary>Ready once the bone and its parent are set.</summary>
        public void Initiate()
        {
            initiated = transform != null && parent != null;
        }
    }
}
