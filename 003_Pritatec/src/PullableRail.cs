/*
 * Adds feedback to a pullable rail whose travel is held by a ConfigurableJoint. While it is
 * pulled, the grabbing controller gets a pulse for each step of travel, and a clip plays when the
 * rail reaches either end. The end position is worked out once in Awake from the joint's position
 * at that time, so the joint must be at its start position then.
 */
using UnityEngine;

namespace Pritatec
{
    public class PullableRail : Pullable
    {
        public ConfigurableJoint configurableJoint;
        
        [Header("Haptic Settings")]
        public float hapticStepDistance = 0.01f;
        public ushort hapticStepPulse = 500;
        public ushort hapticEndPulse = 1500;
        
        private Vector3 lastPulsePos;
        private Vector3 startPos;
        private Vector3 endPos;
        private AudioClip lastHitClip;

        public AudioClip InsideHitAudioClip;
        public AudioClip OutsideHitAudioClip;

        protected override void Awake()
        {
            base.Awake();
            startPos = configurableJoint.transform.localPosition;
            // The end lies the linear limit along the parent's x axis from the start: a limit of
            // 0.3 puts it at start plus (0.3,0,0).
            endPos = startPos + configurableJoint.linearLimit.limit * Vector3.right;
        }

        public override void GrabbedUpdate()
        {
            if (getsPulled)
            {
                // With a step of 0.01, each 0.01 units of travel since the last pulse gives one
                // pulse and moves the reference to the current position.
                if (Vector3.Distance(configurableJoint.transform.localPosition, lastPulsePos) > hapticStepDistance)
                {
                    if (interactor != null)
                    {
                        interactor.TriggerHapticPulse(hapticStepPulse, 0f);
                    }
                    lastPulsePos = configurableJoint.transform.localPosition;
                }

                // Positions within 10% of the travel from either end count as hitting that end;
                // the clip is not restarted while audio is still playing, and plays once per hit
                // until the rail has left the ends again.
                if (Vector3.Distance(startPos, configurableJoint.transform.localPosition) / configurableJoint.linearLimit.limit < 0.1f)
                {
                    PlayAudioClip(InsideHitAudioClip);
                }
                else if (Vector3.Distance(endPos, configurableJoint.transform.localPosition) / configurableJoint.linearLimit.limit < 0.1f)
                {
                    PlayAudioClip(OutsideHitAudioClip);
                }
                else
                {
                    lastHitClip = null;
                }
            }
        }

        private void PlayAudioClip(AudioClip clip)
        {
            if (clip == null || audioSource == null || audioSource.isPlaying || clip == lastHitClip)
            {
                return;
            }
            
            lastHitClip = clip;
            audioSource.clip = clip;
            // A random pitch between 0.9 and 1.1 keeps repeated hits from sounding the same.
            audioSource.pitch = Random.Range(0.9f, 1.1f);
            audioSource.Play();
        }
    }
}
