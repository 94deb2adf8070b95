// Stand-in for BepInEx's KeyboardShortcut, written from the plug-in's calls: a main key and modifiers, saved as "LeftAlt + Q".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // Modifiers are kept as given, including duplicates and the main key, whereas
            // BepInEx's KeyboardShortcut removes both.
            this.modifiers = mainKey == KeyCode.None ? new KeyCode[0] : (modifiers ?? new KeyCode[0]).ToArray();
        }

        public override string ToString()
        {
            if (MainKey == KeyCode.None) return "None";
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        /// <summary>Reads "MainKey + Modifier + ..."; "None", empty or unreadable text gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            List<KeyCode> keys = new List<KeyCode>();
            foreach (string part in (str ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                KeyCode key;
                // Failure gives Empty silently here, whereas BepInEx also logs an error.
                if (!Enum.TryParse(part, true, out key) || int.TryParse(part, out _)) return Empty;
                keys.Add(key);
            }
            return keys.Count == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && ToString() == other.ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
