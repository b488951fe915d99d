/*
 * Builds the plugin's ribbon tab when AutoCAD loads the extension by hooking the Idle event twice.
 * One handler retries until the tab is first built and then unhooks itself. The other keeps
 * re-running the build and the legacy-panel cleanup, at most every two seconds, until Terminate
 * unhooks it.
 */
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Runtime;
using AlreNex.NozzleTags.Ribbon;
using System;

namespace AlreNex.NozzleTags.Plugin;

public class PluginEntry : IExtensionApplication
{
    /// <summary>
    /// Starts at MinValue so the first throttled check always passes.
    /// </summary>
    private DateTime _lastRibbonEnsureAttempt = DateTime.MinValue;

    public void Initialize()
    {
        AcApp.Idle += OnIdle;
        AcApp.Idle += OnIdleEnsureRibbon;
    }

    private void OnIdle(object sender, EventArgs e)
    {
        try
        {
            if (!RibbonCreator.CreateRibbon())
            {
                return;
            }

            RibbonCreator.RemoveLegacyRouterPanels();
            // Unhooked only after CreateRibbon returns true; a false result or an exception leaves
            // this handler in place for the next idle tick.
            AcApp.Idle -= OnIdle;
        }
        catch
        {
            // AutoCAD can be busy during the first idle callback. Keep retrying.
        }
    }

    private void OnIdleEnsureRibbon(object sender, EventArgs e)
    {
        DateTime now = DateTime.UtcNow;
        if ((now - _lastRibbonEnsureAttempt).TotalSeconds < 2)
        {
            return;
        }

        _lastRibbonEnsureAttempt = now;

        try
        {
            RibbonCreator.CreateRibbon();
            RibbonCreator.RemoveLegacyRouterPanels();
        }
        catch
        {
            // The ribbon may not be available during early startup.
        }
    }

    public void Terminate()
    {
        AcApp.Idle -= OnIdle;
        AcApp.Idle -= OnIdleEnsureRibbon;
    }
}
