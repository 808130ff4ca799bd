using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Something a hand's Toucher can touch: raises its events when a touch starts, on each physics
/// step while it lasts, and when it ends.
/// </summary>
public class Touchable : MonoBehaviour {

	public UnityEvent<Toucher> onTouchStart;
	public UnityEvent<Toucher> onTouchStay;
	public UnityEvent<Toucher> onTouchEnd;

	public virtual void OnTouchStart(Toucher toucher) {
		onTouchStart.Invoke(toucher);
	}

	public virtual void OnTouchStay(Toucher toucher) {
		onTouchStay.Invoke(toucher);
	}

	public virtual void OnTouchEnd(Toucher toucher) {
		onTouchEnd.Invoke(toucher);
	}
}
