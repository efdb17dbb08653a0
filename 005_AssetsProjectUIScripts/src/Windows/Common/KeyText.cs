namespace Assets.Project.UI.Scripts.Windows.Common;

using Assets.Project.Core.Scripts.Localization;
using UnityEngine.UIElements;

/// <summary>Key cap text: left as written, except the Enter key, which follows the language.</summary>
public static class KeyText
{
    private const string EnterKey = "Enter key";

    /// <summary>The cap a prompt shows: "Enter" in English, else the translated "Enter key".</summary>
    public static string Presentation(string source)
    {
        // Both "Enter" and "Enter key" name the Enter key; any other cap is returned as given.
        if (source != "Enter" && source != EnterKey)
        {
            return source;
        }

        return Loc.Current == "en" ? "Enter" : Loc.T(EnterKey);
    }

    /// <summary>Names the key a cap holds, relabelling it on a language change; other caps stay literal.</summary>
    public static void Bind(Label cap, string source)
    {
        if (source != EnterKey && source != "Enter")
        {
            return;
        }

        cap.AddToClassList("no-loc");

        // The flag stops repeated attaches from adding the handler twice, and a detach from
        // removing one never added.
        bool listening = false;

        void Listen()
        {
            if (!listening)
            {
                Loc.Changed += Refresh;
                listening = true;
            }

            Refresh();
        }

        void StopListening()
        {
            if (listening)
            {
                Loc.Changed -= Refresh;
                listening = false;
            }
        }

        void Refresh()
        {
            cap.text = Presentation(source);
        }

        cap.RegisterCallback<AttachToPanelEvent>(_ => Listen());
        cap.RegisterCallback<DetachFromPanelEvent>(_ => StopListening());

        // A cap not yet on a panel just gets its text now and subscribes when attached; one
        // already attached gets no attach event, so it subscribes here.
        if (cap.panel == null)
        {
            Refresh();
        }
        else
        {
            Listen();
        }
    }
}
