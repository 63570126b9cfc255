using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Lanvino
{
    // The one switch between the light pane and the dark one. Read through
    // Settings.UiAll, so a configuration that cannot be read falls back to light
    // rather than going dark.
    internal static class UiTheme
    {
        internal static bool Dark
        {
            get
            {
                try
                {
                    string theme;
                    // A missing key or any value other than "dark", in any case, means light.
                    return Settings.UiAll().TryGetValue("theme", out theme) && string.Equals(theme, "dark", StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception e)
                {
                    // The capacity of 48 is only a starting size; the name of the exception may
                    // make the text longer.
                    LogText text = new LogText(48, 1);
                    text.AppendLiteral("Theme: the setting is unread (");
                    text.AppendFormatted(e.GetType().Name);
                    text.AppendLiteral(") - light is shown");
                    Log.Info(text);
                    return false;
                }
            }
        }

        internal static event Action<object> Changed;

        // Save then announce, in that order: a window opened by the change reads the
        // new value.
        internal static void Set(bool dark, object source)
        {
            Settings.SetUi("theme", dark ? "dark" : "light");
            LogText text = new LogText(13, 1);
            text.AppendLiteral("Theme set to ");
            text.AppendFormatted(dark ? "dark" : "light");
            Log.Info(text);
            Announce(source);
        }

        // One window that cannot follow must not leave the others on the old theme.
        internal static void Announce(object source)
        {
            // Copied to a local so a handler removed between the null check and the call cannot
            // leave a null delegate.
            Action<object> changed = Changed;
            if (changed == null)
            {
                return;
            }
            // A snapshot of the invocation list lets each handler run in its own try, so one
            // throwing handler does not skip those after it; a plain invoke would stop at the
            // first exception.
            Delegate[] handlers = changed.GetInvocationList();
            for (int i = 0; i < handlers.Length; i++)
            {
                try
                {
                    ((Action<object>)handlers[i]).Invoke(source);
                }
                catch (Exception e)
                {
                    Log.Error("Theme: a window could not follow the change", e);
                }
            }
        }
    }
}
