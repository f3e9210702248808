// Stand-in for BoneLib's menu (a small working replacement, see README): pages of elements; a function is
// pressed, a bool toggled, an int or a float stepped within its range, each running its callback.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public readonly string ElementName;
        public readonly Color ElementColor;

        protected Element(string name, Color color)
        {
            ElementName = name;
            ElementColor = color;
        }
    }

    public class Page : Element
    {
        public static readonly Page Root = new Page("Root", Color.white);
        public readonly List<Element> Elements = new List<Element>();

        public Page(string name, Color color) : base(name, color) { }

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }

        public Page CreatePage(string name, Color color) => Add(new Page(name, color));

        public FunctionElement CreateFunction(string name, Color color, Action callback) =>
            Add(new FunctionElement(name, color, callback));

        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) =>
            Add(new BoolElement(name, color, value, callback));

        public IntElement CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback) =>
            Add(new IntElement(name, color, value, increment, min, max, callback));

        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) =>
            Add(new FloatElement(name, color, value, increment, min, max, callback));
    }

    public class FunctionElement : Element
    {
        private readonly Action callback;

        public FunctionElement(string name, Color color, Action callback) : base(name, color) { this.callback = callback; }

        public void Press() => callback();
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> callback;
        public bool Value { get; private set; }

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            this.callback = callback;
        }

        public void Toggle()
        {
            Value = !Value;
            callback(Value);
        }
    }

    // A number stepped up or down by its increment, within its range.
    public class StepElement<T> : Element where T : IComparable<T>
    {
        private readonly T up, down, min, max;
        private readonly Func<T, T, T> add;
        private readonly Action<T> callback;
        public T Value { get; private set; }

        protected StepElement(string name, Color color, T value, T up, T down, T min, T max, Func<T, T, T> add, Action<T> callback)
            : base(name, color)
        {
            Value = value;
            (this.up, this.down, this.min, this.max, this.add, this.callback) = (up, down, min, max, add, callback);
        }

        public void Increment() => Step(up);
        public void Decrement() => Step(down);

        private void Step(T by)
        {
            T next = add(Value, by);
            Value = next.CompareTo(min) < 0 ? min : next.CompareTo(max) > 0 ? max : next;
            callback(Value);
        }
    }

    public class IntElement : StepElement<int>
    {
        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback)
            : base(name, color, value, increment, -increment, min, max, (a, b) => a + b, callback) { }
    }

    public class FloatElement : StepElement<float>
    {
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            : base(name, color, value, increment, -increment, min, max, (a, b) => a + b, callback) { }
    }
}
