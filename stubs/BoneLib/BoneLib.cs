// Stand-in for BoneLib: Player (the rig parts, set by the host), BoneMenu pages and elements
// (they keep name, value and callback, so the host can press or set them by path) and
// Notifier (prints the notification).
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static Transform Head { get; set; }
        public static RigManager RigManager { get; set; }
        public static PhysicsRig PhysicsRig { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static BaseController LeftController { get; set; }
        public static BaseController RightController { get; set; }
        public static bool HandsExist => LeftHand != null && RightHand != null;
    }
}

namespace BoneLib.BoneMenu
{
    public class Page
    {
        public Page(string name) { Name = name; }
        public static Page Root { get; } = new("BoneMenu");
        public string Name { get; }
        public List<Page> Pages { get; } = new();
        public List<Element> Elements { get; } = new();

        /// <summary>
        /// Color, maxElements and createLink are ignored here: the new page is only added to Pages
        /// and no link element is put in Elements, unlike BoneLib, where createLink adds a link to
        /// the new page on the parent page.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var p = new Page(name);
            Pages.Add(p);
            return p;
        }
        private T Add<T>(T e) where T : Element { Elements.Add(e); return e; }
        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue, float maxValue, Action<float> callback)
            => Add(new FloatElement { ElementName = name, Value = startingValue, Callback = callback });
        public IntElement CreateInt(string name, Color color, int startingValue, int increment, int minValue, int maxValue, Action<int> callback)
            => Add(new IntElement { ElementName = name, Value = startingValue, Callback = callback });
        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback)
            => Add(new BoolElement { ElementName = name, Value = startingValue, Callback = callback });
        public EnumElement CreateEnum(string name, Color color, Enum startingValue, Action<Enum> callback)
            => Add(new EnumElement { ElementName = name, Value = startingValue, Callback = callback });
        public FunctionElement CreateFunction(string name, Color color, Action callback)
            => Add(new FunctionElement { ElementName = name, Callback = callback });
    }

    public abstract class Element
    {
        public string ElementName { get; internal set; }
    }

    public class ValueElement<T> : Element
    {
        public T Value { get; set; }
        public Action<T> Callback { get; internal set; }
    }

    public class FloatElement : ValueElement<float> { }
    public class IntElement : ValueElement<int> { }
    public class BoolElement : ValueElement<bool> { }
    public class EnumElement : ValueElement<Enum> { }
    public class FunctionElement : Element { public Action Callback { get; internal set; } }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class NotificationText
    {
        public NotificationText(string text, Color color, bool richText) { Text = text; }
        public string Text { get; }
    }

    public class Notification
    {
        public NotificationText Title { get; set; }
        public NotificationText Message { get; set; }
        public bool ShowTitleOnPopup { get; set; }
        public float PopupLength { get; set; }
        public NotificationType Type { get; set; }
    }

    public static class Notifier
    {
        /// <summary>
        /// Only prints the title and message text to standard output, unlike BoneLib, which shows
        /// an in-game popup.
        /// </summary>
        public static void Send(Notification n) => Console.WriteLine("[Notification] " + n.Title?.Text + " " + n.Message?.Text);
    }
}
