/*
 * Keeps a process-wide list of key-and-modifier combinations, each with a callback, and runs the
 * matching callback when a window sees a key press. Initialize hooks KeyDown for every Window.
 * ProcessHotKey reads which of Shift, Ctrl and Alt are held and looks up the matching entry.
 * Registration throws if the combination is already present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ObmeLor.WPF;

public static class HotKeyManager
{

    private static readonly List<Tuple<Key, HotKeyModifier[], Func<bool>>> _hotkeys = new List<Tuple<Key, HotKeyModifier[], Func<bool>>>();

    private static Tuple<Key, HotKeyModifier[], Func<bool>> FindHotKey(Key key, HotKeyModifier[] modifiers)
    {
        HotKeyModifier[] list = modifiers ?? new HotKeyModifier[0];

        // A match needs an equal count and every registered modifier present in the list, so order
        // is ignored: [Ctrl, Shift] matches pressed [Shift, Ctrl]. A null list counts as no
        // modifiers.
        return _hotkeys.FirstOrDefault(
            x => x.Item1 == key && x.Item2.Length == list.Length
                && x.Item2.Intersect(list).Count() == x.Item2.Length
        );
    }

    public static void RegisterHotKey(Key key, Func<bool> action)
    {
        RegisterHotKey(key, new HotKeyModifier[0], action);
    }

    public static void RegisterHotKey(Key key, HotKeyModifier[] modifiers, Func<bool> action)
    {
        if (FindHotKey(key, modifiers) != null)
        {
            throw new Exception($"HotKey [{string.Join("+", modifiers.Select(x => x))}+{key}] is already registered!");
        }

        _hotkeys.Add(new Tuple<Key, HotKeyModifier[], Func<bool>>(key, modifiers, action));
    }

    public static void UnRegisterHotKey(Key key)
    {
        UnRegisterHotKey(key, new HotKeyModifier[0]);
    }

    public static void UnRegisterHotKey(Key key, HotKeyModifier[] modifiers)
    {
        var hotkey = FindHotKey(key, modifiers);
        if (hotkey != null)
            _hotkeys.Remove(hotkey);
    }

    public static bool ProcessHotKey(Key key)
    {
        List<HotKeyModifier> modifiers = new List<HotKeyModifier>();

        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            modifiers.Add(HotKeyModifier.Shift);

        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            modifiers.Add(HotKeyModifier.Ctrl);

        if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            modifiers.Add(HotKeyModifier.Alt);

        var tuple = FindHotKey(key, modifiers.ToArray());

        // The callback runs only on a match and its result is returned. The method returns false
        // when nothing matches.
        return tuple != null && tuple.Item3();
    }

    
    /// <summary>
    /// Method that will register a listener that will trigger when any Window receives a KeyDown event.
    /// </summary>
    public static void Initialize()
    {
        // The final true makes this handler run even for key presses that another handler has
        // already marked as handled.
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.KeyDownEvent, new KeyEventHandler((o, args) => { 
            
            ProcessHotKey(args.Key);
            
        }), true);
    }


}
