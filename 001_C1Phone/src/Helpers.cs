/*
 * Small helpers the controls share: checking template parts, going to visual states, finding an
 * element of a type in the visual tree, the Ctrl key, the focused element, bindings written as
 * From(source, x => x.Property), and the transform from one element to another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace C1.Phone
{
    internal static class ApplyTemplateHelper
    {
        /// <summary>
        /// Appends a line to errors when a required part is missing or is not of the expected type;
        /// an optional part is never an error.
        /// </summary>
        internal static void VerifyTemplateChild(Type type, string kind, string name, object child, bool required, ref string errors)
        {
            if (!required)
            {
                return;
            }
            if (child == null)
            {
                errors += string.Format(CultureInfo.InvariantCulture, "Missing required {0} '{1}' of type {2}.\n", kind, name, type.Name);
            }
            else if (!type.IsInstanceOfType(child))
            {
                errors += string.Format(CultureInfo.InvariantCulture, "The {0} '{1}' is a {2}, not a {3}.\n", kind, name, child.GetType().Name, type.Name);
            }
        }
    }

    internal static class VisualStateHelper
    {
        internal static bool GoToState(Control control, string stateName, bool useTransitions)
        {
            return VisualStateManager.GoToState(control, stateName, useTransitions);
        }
    }

    internal static class VTreeHelper
    {
        /// <summary>
        /// Returns the first element below root, nearest levels first, that is of the given type.
        /// </summary>
        internal static DependencyObject GetChildOfType(DependencyObject root, Type type)
        {
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var element = queue.Dequeue();
                int count = VisualTreeHelper.GetChildrenCount(element);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(element, i);
                    if (type.IsInstanceOfType(child))
                    {
                        return child;
                    }
                    queue.Enqueue(child);
                }
            }
            return null;
        }
    }

    internal static class KeyboardUtil
    {
        /// <summary>Gets whether a Ctrl key is held down.</summary>
        internal static bool Ctrl
        {
            get { return (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control; }
        }
    }

    internal static class PlatformIndependent
    {
        /// <summary>Returns the element that has the keyboard focus.</summary>
        internal static object C1GetLogicalFocusedElement(DependencyObject element)
        {
            return FocusManager.GetFocusedElement();
        }
    }

    internal static class Extensions
    {
        /// <summary>
        /// Makes the binding read the named property of source, as in From(this, x => x.Content).
        /// </summary>
        internal static Binding From<T>(this Binding binding, T source, Expression<Func<T, object>> property)
        {
            var body = property.Body is UnaryExpression ? ((UnaryExpression)property.Body).Operand : property.Body;
            binding.Source = source;
            binding.Path = new PropertyPath(((MemberExpression)body).Member.Name);
            return binding;
        }

        /// <summary>
        /// Returns the transform from the element's coordinates to those of visual.
        /// </summary>
        internal static GeneralTransform C1TransformToVisual(this UIElement element, UIElement visual)
        {
            return element.TransformToVisual(visual);
        }
    }
}
