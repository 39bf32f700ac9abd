// Stand-in for Unity's UnityEvents, uGUI widgets (UnityEngine.UI), TextMeshPro texts and R3's
// uGUI observables: they keep state and raise events; nothing is drawn.
using System.Collections.Generic;
using R3;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    // Listeners are added at run time only, so an Instantiate copy starts with none.
    public abstract class UnityEventBase
    {
        public abstract void RemoveAllListeners();
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public override void RemoveAllListeners() => _listeners.Clear();

        public void Invoke()
        {
            foreach (var call in _listeners.ToArray()) call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public override void RemoveAllListeners() => _listeners.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (var call in _listeners.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    // value stays within minValue..maxValue, rounded when wholeNumbers is on; only the value
    // setter raises onValueChanged, and only when the value really changes.
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float _value;
        private float _minValue;
        private float _maxValue = 1f;
        private bool _wholeNumbers;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value { get => _value; set => Set(value, true); }
        /// <summary>
        /// Changing minValue, maxValue or wholeNumbers re-clamps the value here without raising
        /// onValueChanged. Unity's Slider re-clamps through its Set with the callback on, so there
        /// a value moved by a new limit does raise the event.
        /// </summary>
        public float minValue { get => _minValue; set { _minValue = value; Set(_value, false); } }
        public float maxValue { get => _maxValue; set { _maxValue = value; Set(_value, false); } }
        public bool wholeNumbers { get => _wholeNumbers; set { _wholeNumbers = value; Set(_value, false); } }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            var v = Mathf.Clamp(input, _minValue, _maxValue);
            if (_wholeNumbers) v = Mathf.Round(v);
            if (v == _value) return;
            _value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Image : Graphic
    {
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";

        public void SetText(string sourceText) => text = sourceText;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

namespace R3
{
    public static class UnityUIComponentExtensions
    {
        public static Observable<Unit> OnClickAsObservable(this UnityEngine.UI.Button button) =>
            Observable.FromEvent<UnityAction>(h => new UnityAction(h), h => button.onClick.AddListener(h),
                h => button.onClick.RemoveListener(h));

        // Sends the current value at once on subscribe, then every change.
        public static Observable<float> OnValueChangedAsObservable(this UnityEngine.UI.Slider slider) =>
            Observable.Create<float, UnityEngine.UI.Slider>(slider, (observer, s) =>
            {
                observer.OnNext(s.value);
                UnityAction<float> listener = observer.OnNext;
                s.onValueChanged.AddListener(listener);
                return Disposable.Create(() => s.onValueChanged.RemoveListener(listener));
            });
    }
}
