/*
 * Turns pointer down, drag and up events into an on-screen stick whose Value is a direction scaled
 * by deflection. Each handler skips events already used by another handler and marks the events it
 * handles as used. UpdateVisuals moves the frame and knob to match, and the pressed and released
 * events fire on touch start and end.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Spaces.MobileControls
{
	public class VirtualThumbstick : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler
	{
		[SerializeField, Tooltip("Distance from center to maximum position in pixels.")]
		private float _radius = 125f;
		[SerializeField, Tooltip("Stick deadzone (0-1)"), Range(0,1)]
		private float _deadZone = 0.2f;
		[Tooltip("Stick origin will snap to initial location of the touch event.")]
		public bool snapToTouchPos = true;
		
		[SerializeField]
		private Image _stick;
		private RectTransform _stickTransform;
		[SerializeField]
		private Image _frame;
		private RectTransform _frameTransform;

		public UnityEvent<VirtualThumbstick> pressed;
		public UnityEvent<VirtualThumbstick> released;

		public Vector2 Value
		{
			get
			{
				// The offset is divided by the radius minus the deadzone share, and the deadzone
				// is then subtracted. For example, with radius 125 and deadzone 0.2 the divisor is
				// 100. An offset of 20 gives 0, 60 gives 0.4, and 120 or more clamps to 1. A zero
				// offset yields a zero vector.
				float lerpedMagnitude = Mathf.Clamp01(((_touchRelativePos.magnitude / (_radius - (_deadZone * _radius))) - _deadZone));
				return _touchRelativePos.normalized * lerpedMagnitude;
			}
		}
		private Vector2 _touchRelativeStartPos;
		private Vector2 _touchRelativePos;

		public bool IsPressed { get; protected set; }

		
		private void Awake()
		{
			_stickTransform = _stick.transform as RectTransform;
			_frameTransform = _frame.transform as RectTransform;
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

				// When snapping, the frame jumps to the touch and the offset starts at zero.
				// Otherwise the frame stays at the origin and the offset is the touch position
				// itself. OnDrag subtracts the start in both cases.
				if (snapToTouchPos)
				{
					_touchRelativeStartPos = ScreenPosToLocal(eventData.position);
					_touchRelativePos = Vector2.zero;
				}
				else
				{
					_touchRelativeStartPos = Vector2.zero;
					_touchRelativePos = ScreenPosToLocal(eventData.position);
				}

				IsPressed = true;
				UpdateVisuals();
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

				_touchRelativePos = ScreenPosToLocal(eventData.position) - _touchRelativeStartPos;

				UpdateVisuals();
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
				
				UpdateVisuals();
				this.released?.Invoke(this);
			}
		}

		public Vector2 ScreenPosToLocal(Vector2 screenPos)
		{
			return screenPos - (Vector2)transform.position;
		}

		private void UpdateVisuals()
		{
			_frameTransform.anchoredPosition = _touchRelativeStartPos;
			// The knob is drawn at most one radius from the frame. An offset of 250 with radius
			// 125 puts it 125 along the same direction. Value is clamped separately.
			if (_touchRelativePos.magnitude > _radius)
				_stickTransform.anchoredPosition = _touchRelativeStartPos + (_touchRelativePos.normalized * _radius);
			else
				_stickTransform.anchoredPosition = _touchRelativeStartPos + _touchRelativePos;
		}
	}
}
