using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

/// <summary>
/// Plays the engine's part for the launcher scene: lays out the scene's objects, then runs the
/// Launcher a frame at a time.
/// </summary>
public class LauncherHost
{
    private const int FrameMilliseconds = 10;

    public readonly Launcher Launcher;
    public readonly UILabel[] Messages;

    public LauncherHost(string dataPath)
    {
        Application.persistentDataPath = dataPath;
        Application.LoadLevel("Launcher");

        var root = new GameObject("UIRoot(Update)");
        var center = Child("Center", Child("Progress", root));
        Messages = new[] { "Label(CheckSum)", "Label(OutOfDate)", "Label(Damaged)" }
            .Select(name => Child(name, center).AddComponent<UILabel>()).ToArray();

        Launcher = new GameObject("Launcher").AddComponent<Launcher>();
        Launcher.CtrlVersion = Child("Label(Version)", root).AddComponent<UILabel>();
        Launcher.CtrlProgressNode = Child("ProgressBar", center);
        Launcher.CtrlProgress = Child("Sprite(Fill)", Launcher.CtrlProgressNode).AddComponent<UISprite>();
        Launcher.CtrlDeleteBtn = Child("Button(Delete)", center);
        Launcher.CtrlDeleteBtn.SetActive(false);
    }

    /// <summary>
    /// The names of the message labels that are on.
    /// </summary>
    public string ShownMessages
    {
        get { return string.Join(", ", Messages.Where(label => label.enabled).Select(label => label.gameObject.name)); }
    }

    /// <summary>
    /// Calls a lifecycle method by name, as the engine does.
    /// </summary>
    public object Call(string method)
    {
        return typeof(Launcher).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Launcher, null);
    }

    /// <summary>
    /// Calls Awake, steps Start and calls Update once a frame until a level is loaded or the button
    /// shows, clicks the button if it shows, then ends the launcher as a scene change does.
    /// </summary>
    public void Run(Action<float> progressChanged)
    {
        Call("Awake");
        var start = Launcher.enabled ? (IEnumerator)Call("Start") : null;
        var starting = true;
        var fill = float.NaN;
        while (Launcher.enabled && Application.loadedLevelName == "Launcher" && !Launcher.CtrlDeleteBtn.activeSelf)
        {
            if (starting)
                starting = start.MoveNext();
            Call("Update");
            if (fill != Launcher.CtrlProgress.fillAmount)
                progressChanged(fill = Launcher.CtrlProgress.fillAmount);
            Thread.Sleep(FrameMilliseconds);
        }

        if (Launcher.CtrlDeleteBtn.activeSelf)
            UIEventListener.Get(Launcher.CtrlDeleteBtn).onClick(Launcher.CtrlDeleteBtn);

        Call("OnDisable");
        Call("OnDestroy");
    }

    private static GameObject Child(string name, GameObject parent)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("usage: dotnet run --project example -- <data folder>");
            return 1;
        }

        var host = new LauncherHost(args[0]);
        host.Run(fill => Console.WriteLine("progress: {0:0.00}", fill));
        Console.WriteLine("version: " + host.Launcher.CtrlVersion.text);
        Console.WriteLine("message: " + host.ShownMessages);
        Console.WriteLine("button: " + (host.Launcher.CtrlDeleteBtn.activeSelf ? "shown and clicked" : "hidden"));
        Console.WriteLine("level: " + Application.loadedLevelName);
        return 0;
    }
}
