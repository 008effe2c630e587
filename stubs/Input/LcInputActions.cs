// Stand-in for LethalCompanyInputUtils' LcInputActions and InputActionAttribute: [InputAction] properties get keyboard-bound actions.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public string Action { get; }
        public string KbmPath { get; }
        public string GamepadPath { get; }
        public string Name { get; set; }
        public InputActionAttribute(string action, string kbmPath, string gamepadPath) { Action = action; KbmPath = kbmPath; GamepadPath = gamepadPath; }
    }

    public abstract class LcInputActions
    {
        readonly List<InputAction> actions = new List<InputAction>();

        protected LcInputActions()
        {
            foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attribute = property.GetCustomAttribute<InputActionAttribute>();
                if (attribute == null) continue;
                // Only the keyboard path is bound here, and GamepadPath and Name are ignored. The
                // library also adds the gamepad binding.
                var action = new InputAction(attribute.Action, attribute.KbmPath);
                actions.Add(action);
                property.SetValue(this, action);
            }
        }

        public void Enable() { foreach (var action in actions) action.Enable(); }
        public void Disable() { foreach (var action in actions) action.Disable(); }
    }
}
