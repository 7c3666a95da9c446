using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// The screen and the finger in their plainest form: a typed line is run on the loop thread as a tap would be.
/// `Component.Method args` calls what a scene button is wired to; `click`, `type`, `slide` and `screen` work the UI.
/// </summary>
public static class HostConsole
{
    private const float DefaultSwipeSeconds = 0.25f;

    /// <summary>Runs one line; returns what it prints (empty when nothing).</summary>
    public static string Execute(string line)
    {
        string[] words = Regex.Matches(line.Trim(), "\"([^\"]*)\"|(\\S+)")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
        if (words.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            switch (words[0])
            {
                case "screen":
                    return Screen();
                case "click":
                    return Click(words.Skip(1).FirstOrDefault());
                case "launch":
                    return Raise(nameof(InputManager.OnLaunchTriggered));
                case "ability":
                    return Raise(nameof(InputManager.OnAbilityActivationTriggered));
                case "hold":
                    return Hold(words.Skip(1).FirstOrDefault(), float.Parse(words.ElementAtOrDefault(2), CultureInfo.InvariantCulture));
                case "swipe":
                    return Swipe(words.Skip(1).Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray());
                case "type":
                    return TypeInto(words.Skip(1).FirstOrDefault(), string.Join(" ", words.Skip(2)));
                case "slide":
                    return Slide(words.Skip(1).FirstOrDefault(), float.Parse(words.ElementAtOrDefault(2), CultureInfo.InvariantCulture));
                default:
                    return Call(words[0], words.Skip(1).ToArray());
            }
        }
        catch (Exception e)
        {
            return "error: " + (e is TargetInvocationException { InnerException: not null } ? e.InnerException : e).Message;
        }
    }

    /// <summary>Active objects that show text or a button, indented by hierarchy; branches with neither are left out.</summary>
    public static string Screen()
    {
        var output = new StringBuilder();
        foreach (Transform root in Object.FindObjectsByType<Transform>().Where(t => t.parent == null))
        {
            foreach (Transform node in root.GetComponentsInChildren<Transform>())
            {
                string texts = string.Join(" | ", node.gameObject.GetComponents<TMP_Text>().Select(t => t.text).Where(t => !string.IsNullOrWhiteSpace(t)));
                Button button = node.gameObject.GetComponent<Button>();
                if (texts.Length == 0 && button == null)
                {
                    continue;
                }

                int depth = 0;
                for (Transform p = node.parent; p != null; p = p.parent)
                {
                    depth++;
                }

                string buttonMark = button == null ? string.Empty : button.IsInteractable() ? " [button]" : " [button, disabled]";
                output.Append(' ', depth * 2).Append(node.parent?.name).Append('/').Append(node.name).Append(buttonMark)
                    .Append(texts.Length > 0 ? ": " + texts.Replace("\n", " ") : string.Empty).AppendLine();
            }
        }

        return output.ToString();
    }

    /// <summary>A tap on the active object named target that takes one: a Button, or the game's own toggles.</summary>
    private static string Click(string target)
    {
        var tapped = (IPointerClickHandler)Find<Component>(target, c => c is IPointerClickHandler);
        if (tapped == null)
        {
            return "no active button " + target;
        }

        tapped.OnPointerClick(new PointerEventData());
        return string.Empty;
    }

    private static string TypeInto(string target, string text)
    {
        TMP_InputField field = Find<TMP_InputField>(target);
        if (field == null)
        {
            return "no active input field " + target;
        }

        field.text = text;
        return string.Empty;
    }

    private static string Slide(string target, float value)
    {
        Slider slider = Find<Slider>(target);
        if (slider == null)
        {
            return "no active slider " + target;
        }

        slider.value = value;
        return string.Empty;
    }

    /// <summary>
    /// The keyboard stand-in holds keys down but taps none, so a tapped key (space: launch, E: ability) is given by
    /// raising the InputManager event that the device would.
    /// </summary>
    private static string Raise(string eventName)
    {
        InputManager input = Object.FindAnyObjectByType<InputManager>();
        var handlers = (Delegate)typeof(InputManager).GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(input);
        handlers?.DynamicInvoke();
        return input == null ? "no active InputManager" : string.Empty;
    }

    /// <summary>`hold left|right seconds`: the arrow key held down on the keyboard that InputManager reads, to move the paddle.</summary>
    private static string Hold(string direction, float seconds)
    {
        Keyboard keyboard = Keyboard.Connect();
        KeyControl key = direction == "left" ? keyboard.leftArrowKey : direction == "right" ? keyboard.rightArrowKey : null;
        if (key == null)
        {
            return "hold left or right, not " + direction;
        }

        key.Hold(seconds);
        return string.Empty;
    }

    /// <summary>
    /// `swipe x y dx dy [seconds]`: a finger down at (x, y) in screen pixels (1080x1920, origin bottom left) on the
    /// touchscreen that InputManager reads, dragged dx, dy away across the frames of that many seconds (a quarter by
    /// default), then lifted.
    /// </summary>
    private static string Swipe(float[] values)
    {
        var start = new Vector2(values[0], values[1]);
        float seconds = values.Length > 4 ? values[4] : DefaultSwipeSeconds;
        TouchControl finger = Touchscreen.Connect().touches[0];
        finger.press.Hold(seconds);
        finger.position.Move(start, start + new Vector2(values[2], values[3]), seconds);
        return string.Empty;
    }

    /// <summary>The active component on an object named target, or whose path ends with target (e.g. Panel/okButton).</summary>
    private static T Find<T>(string target, Func<T, bool> kind = null) where T : Component
    {
        return Object.FindObjectsByType<T>().FirstOrDefault(c => (kind == null || kind(c))
            && (c.name == target || PathOf(c.transform).EndsWith("/" + target, StringComparison.Ordinal)));
    }

    private static string PathOf(Transform node)
    {
        return node.parent == null ? node.name : PathOf(node.parent) + "/" + node.name;
    }

    private static string Call(string target, string[] arguments)
    {
        int dot = target.LastIndexOf('.');
        if (dot <= 0)
        {
            return "unknown command " + target + " (screen | click <object> | type <object> <text> | slide <object> <value> | launch | ability | hold left|right seconds | swipe x y dx dy [seconds] | Component.Method [args] | quit)";
        }

        string typeName = target.Substring(0, dot);
        string methodName = target.Substring(dot + 1);
        Component component = Object.FindObjectsByType<Component>(FindObjectsInactive.Include).FirstOrDefault(c => c.GetType().Name == typeName);
        if (component == null)
        {
            return "no component " + typeName;
        }

        MethodInfo method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .Where(m => m.Name == methodName)
            .FirstOrDefault(m => m.GetParameters().Count(p => p.ParameterType != typeof(CancellationToken) && !p.IsOptional) <= arguments.Length
                && m.GetParameters().Count(p => p.ParameterType != typeof(CancellationToken)) >= arguments.Length);
        if (method == null)
        {
            return "no public method " + methodName + " taking " + arguments.Length + " argument(s) on " + typeName;
        }

        var values = new List<object>();
        int next = 0;
        foreach (ParameterInfo parameter in method.GetParameters())
        {
            if (parameter.ParameterType == typeof(CancellationToken))
            {
                values.Add(CancellationToken.None);
            }
            else if (next < arguments.Length)
            {
                values.Add(Parse(arguments[next++], parameter.ParameterType));
            }
            else
            {
                values.Add(parameter.DefaultValue);
            }
        }

        object result = method.Invoke(component, values.ToArray());
        // Awaitables run on the loop by themselves; a plain value is shown.
        return method.ReturnType == typeof(void) || result == null || !result.GetType().IsPrimitive && !(result is string) && !result.GetType().IsEnum
            ? string.Empty
            : result.ToString();
    }

    private static object Parse(string text, Type type)
    {
        if (type == typeof(string))
        {
            return text;
        }

        if (type == typeof(Vector2))
        {
            // A swipe or aim direction, typed "x,y".
            string[] parts = text.Split(',');
            return new Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
        }

        return type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
