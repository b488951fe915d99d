// The start. AutoCAD loads this plug-in; here a short program does the host's part through the
// stand-in in stubs/AutoCAD: an active document with an empty drawing and the ribbon, the
// plug-in's Initialize, an idle moment, then each command named on the command line.
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using AlreNex.NozzleTags.Plugin;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

Document document = new Document();
AcApp.DocumentManager.MdiActiveDocument = document;
ComponentManager.Ribbon = new RibbonControl();

PluginEntry plugin = new PluginEntry();
plugin.Initialize();
AcApp.RaiseIdle();
PrintRibbon();

foreach (string command in args)
{
    Console.WriteLine("Command: " + command);
    try
    {
        document.SendStringToExecute(command + " ", true, false, false);
        Console.WriteLine();
    }
    catch (Exception ex)
    {
        Console.WriteLine(command + " ended in " + ex.GetType().Name + ": " + ex.Message);
    }
}

plugin.Terminate();

static void PrintRibbon()
{
    try
    {
        if (ComponentManager.Ribbon.Tabs.Count == 0)
        {
            Console.WriteLine("The ribbon has no tabs.");
        }

        foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
        {
            Console.WriteLine("Ribbon tab: " + tab.Title);
            foreach (RibbonPanel panel in tab.Panels)
            {
                Console.WriteLine("  Panel: " + panel.Source.Title);
                foreach (RibbonItem item in panel.Source.Items)
                {
                    Console.WriteLine("    Button: " + item.Text.Replace("\n", " "));
                }
            }
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("The ribbon could not be read: " + ex.GetType().Name + ": " + ex.Message);
    }
}
