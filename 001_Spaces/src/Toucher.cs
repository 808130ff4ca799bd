/*
 * Forwards trigger enter, stay and exit events from colliders that carry a Touchable to that
 * Touchable's touch callbacks. It passes itself so the receiver can reach the HardwareHand found
 * among the parents in Awake.
 */
using Fusion.XR.Shared.Rig;
using UnityEngine;

public class Toucher : MonoBehaviour {

    public HardwareHand hardwareHand;

    private void Awake() {
		hardwareHand = GetComponentInParent<HardwareHand>();
	}

	void OnTriggerEnter(Collider other) {
		Touchable touchable = other.GetComponent<Touchable>();
		if (touchable) {
			touchable.OnTouchStart(this);
		}
	}

	void OnTriggerStay(Collider other) {
		Touchable touchable = other.GetComponent<Touchable>();
		if (touchable) {
			touchable.OnTouchStay(this);
		}
	}

	void OnTriggerExit(Collider other) {
		Touchable touchable = other.GetComponent<Touchable>();
		if (touchable) {
			touchable.OnTouchEnd(this);
		}
	}
}
