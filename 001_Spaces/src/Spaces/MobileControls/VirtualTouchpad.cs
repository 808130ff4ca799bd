/*
 * Records a touch on the pad as a position relative to the pad's transform. It fires pressed and
 * released when the touch begins and ends. Like the thumbstick, it ignores events that are already
 * used and marks the ones it handles.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Spaces.MobileControls
{
	public class VirtualTouchpad : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler
	{
		public UnityEvent<VirtualTouchpad> pressed;
		public UnityEvent<VirtualTouchpad> released;

		public Vector2 Value
		{
			get
			{
				// Value is the current touch position relative to the pad, not a delta from where
				// the touch began. It is zero after release.
				return _touchRelativePos;
			}
		}

		private Vector2 _touchRelativeStartPos;
		private Vector2 _touchRelativePos;

		public bool IsPressed { get; protected set; }

		private void Awake()
		{
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			if (eventData.used)
			{
				return;
			}
			else
			{
				eventData.Use();

				_touchRelativeStartPos = ScreenPosToLocal(eventData.position);
				_touchRelativePos = _touchRelativeStartPos;
				
				IsPressed = true;
				this.pressed?.Invoke(this);
			}
		}

		public void OnDrag(PointerEventData eventData)
		{
			if (!IsPressed)
				return;

			if (eventData.used)
			{
				return;
			}
			else
			{
				eventData.Use();

				// Each drag replaces the position with the pointer's latest offset from the pad's
				// transform.
				_touchRelativePos = ScreenPosToLocal(eventData.position);
			}
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			if (!IsPressed)
				return;

			if (eventData.used)
			{
				return;
			}
			else
			{
				eventData.Use();

				_touchRelativeStartPos = Vector2.zero;
				_touchRelativePos = Vector2.zero;
				IsPressed = false;
				
				this.released?.Invoke(this);
			}
		}

		public Vector2 ScreenPosToLocal(Vector2 screenPos)
		{
			return screenPos - (Vector2)transform.position;
		}
	}
}
