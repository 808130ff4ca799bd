/*
 * Slides the mesh object back and forth between a and b each frame, easing at both ends, until
 * stopMotion is set.
 */
using UnityEngine;

namespace Pritatec
{
    public class PingPong : MonoBehaviour
    {
        public GameObject mesh;
        public Transform a;
        public Transform b;

        public bool stopMotion = false;

        [Range(0.0f, 1.0f)]
        public float speed = 1f;

        #region PrivateMethods
        private float myTime;

        private void Awake()
        {
            myTime = Time.time;
        }

        private void Update()
        {
            if (!stopMotion)
            {
                // Time only builds up while moving, so the mesh resumes from where it paused.
                myTime += Time.deltaTime;
                // With speed 0.5, t rises from 0 to 1 over two seconds, then falls back.
                float t = Mathf.PingPong(myTime * speed, 1f);
                mesh.transform.position = Vector3.Lerp(a.position, b.position, Mathf.SmoothStep(0f, 1f, t));
            }
        }
        #endregion

        /// <summary>
        /// Write-only: it sets the flag but cannot read it back.
        /// </summary>
        public bool SetStopMotion
        {
            set { stopMotion = value; }
        }


    }//Class

}//namespace
