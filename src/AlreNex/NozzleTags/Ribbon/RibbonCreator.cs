/*
 * Builds and maintains one ribbon tab, found by its Id, holding a TOOLS panel and a SETTINGS panel
 * whose large buttons send plugin commands. CreateRibbon creates or resets the tab, builds its
 * panels once and records that in a static flag shared by every call. It and the public
 * RemoveLegacyRouterPanels then strip panels whose title or button text contains one of the
 * phrases in IsLegacyRouterText. Either method may be called repeatedly, as the idle handlers do,
 * and returns early while the ribbon does not exist yet.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AlreNex.NozzleTags.Ribbon
{
    public static partial class RibbonCreator
    {
        private const string TabId = "AlreNexTab";
        private const string TabTitle = "CD Nozzle Tag";

        /// <summary>
        /// True once this session has added the panels to the current tab; it is reset whenever the
        /// tab has to be created again, so the panels are rebuilt.
        /// </summary>
        private static bool _created;

        public static bool CreateRibbon()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon is null)
            {
                // A null ribbon means the ribbon UI has not been created yet; false tells the
                // caller to try again later.
                return false;
            }

            RibbonTab tab = ribbon.Tabs.FirstOrDefault(t => t.Id == TabId);
            if (tab is null)
            {
                tab = new RibbonTab
                {
                    Id = TabId,
                    Title = TabTitle,
                };
                ribbon.Tabs.Add(tab);
                // A new tab, also one that replaces a tab removed during the session, has no
                // panels yet.
                _created = false;
            }
            else if (!_created)
            {
                // A tab with this Id that exists before this session has built its panels is
                // emptied and retitled, so the panels below are not added beside whatever it
                // already held.
                while (tab.Panels.Count > 0)
                {
                    tab.Panels.RemoveAt(tab.Panels.Count - 1);
                }
                tab.Title = TabTitle;
            }

            RemoveLegacyRouterPanels(tab);

            // Panels are built once per tab; later calls only repeat the cleanup and report
            // success.
            if (_created)
            {
                return true;
            }

            RibbonPanelSource toolsSource = new()
            {
                Title = "TOOLS",
            };

            RibbonPanel toolsPanel = new()
            {
                Source = toolsSource,
            };
            tab.Panels.Add(toolsPanel);

            toolsSource.Items.Add(CreateButton(
                "Show/Update\nTags",
                "AUTONOZZLETAGS",
                "Create or update nozzle tags.",
                "ShowNozzleTags.png"));

            toolsSource.Items.Add(CreateButton(
                "Remove Tags",
                "REMOVENOZZLETAGS",
                "Remove all nozzle tags created by this plugin.",
                "RemoveNozzleTags.png"));

            RibbonPanelSource settingsSource = new()
            {
                Title = "SETTINGS",
            };

            RibbonPanel settingsPanel = new()
            {
                Source = settingsSource,
            };
            tab.Panels.Add(settingsPanel);

            settingsSource.Items.Add(CreateButton(
                "Text Color",
                "NOZZLETAGSETTINGS",
                "Choose the nozzle tag text color using AutoCAD's Select Color dialog.",
                "TextColor.png"));

            settingsSource.Items.Add(CreateButton(
                "Trial / License",
                "CDLICENSE",
                "View trial status, activate a lifetime license, or deactivate this PC.",
                "Info.png"));

            _created = true;
            // None of the panel titles or button texts added above contain a router phrase, so
            // this pass leaves them in place.
            RemoveLegacyRouterPanels(tab);
            return true;
        }

        public static void RemoveLegacyRouterPanels()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon is null)
            {
                return;
            }

            RibbonTab tab = ribbon.Tabs.FirstOrDefault(t => t.Id == TabId);
            if (tab is null)
            {
                return;
            }

            // The title is set again on every cleanup, so a changed title is restored.
            tab.Title = TabTitle;
            RemoveLegacyRouterPanels(tab);
        }

        private static void RemoveLegacyRouterPanels(RibbonTab tab)
        {
            if (tab is null)
            {
                return;
            }

            // Walks from the last index down so RemoveAt does not shift panels that have not been
            // visited yet.
            for (var index = tab.Panels.Count - 1; index >= 0; index--)
            {
                // A panel with no source has no title or items to test and is kept.
                RibbonPanelSource source = tab.Panels[index]?.Source;
                if (source is null)
                {
                    continue;
                }

                // A panel counts as legacy if its source title matches or the text of any
                // RibbonButton item matches; other item types are not checked.
                var isLegacyRouter =
                    IsLegacyRouterText(source.Title)
                    || source.Items.OfType<RibbonButton>().Any(button => IsLegacyRouterText(button.Text));

                if (isLegacyRouter)
                {
                    tab.Panels.RemoveAt(index);
                }
            }
        }

        private static bool IsLegacyRouterText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Line breaks become spaces and case is folded, so a two-line button text with "Pipe"
            // on one line and "Router" on the next becomes "PIPE ROUTER" and matches.
            var normalized = text
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim()
                .ToUpperInvariant();

            return normalized.Contains("PIPE ROUTER")
                || normalized.Contains("ROUTE MANAGER")
                || normalized.Contains("LOADED RULES");
        }

        private static RibbonButton CreateButton(
            string text,
            string command,
            string tooltip,
            string imageName)
        {
            // The same image fills both the small and the large image slots.
            ImageSource image = LoadImage(imageName);

            RibbonButton button = new()
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                Image = image,
                LargeImage = image,
                Size = RibbonItemSize.Large,
                Orientation = Orientation.Vertical,
                CommandHandler = new RibbonCommandHandler(command),
            };

            // The tooltip title puts multi-line button text on one line, for example "Show/Update"
            // and "Tags" become "Show/Update Tags".
            button.ToolTip = new RibbonToolTip
            {
                Title = text.Replace("\n", " "),
                Content = tooltip,
            };

            return button;
        }
    }
}
