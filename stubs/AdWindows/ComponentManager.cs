// Stand-in for Revit's AdWindows assembly: the ribbon's tabs, as SpoolUi.ActivateTab reaches them.
// The tab that comes to the front is printed, as a user would see it.
using System.Collections.Generic;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; } = new RibbonControl();
    }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();

        public RibbonTab ActiveTab
        {
            get { return Tabs.Find(t => t.IsActive); }
        }
    }

    public class RibbonTab
    {
        bool _active;
        public string Id { get; set; }
        public string Title { get; set; }

        // One tab is in front at a time: bringing one forward sends the others back.
        public bool IsActive
        {
            get { return _active; }
            set
            {
                if (value && !_active) { System.Console.Out.WriteLine("Ribbon tab in front: " + Title); System.Console.Out.Flush(); }
                if (value) foreach (var t in ComponentManager.Ribbon.Tabs) t._active = false;
                _active = value;
            }
        }
    }
}
