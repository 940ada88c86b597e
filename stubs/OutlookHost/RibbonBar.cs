/*
 * Stand-in for Outlook's ribbon: draws the tab that the add-in's GetCustomUI XML describes (its
 * label, the groups getVisible shows, each button labelled by label or getLabel, with getImage's
 * picture when one comes back), calls onAction by name on a click, and redraws on Invalidate.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;

namespace OutlookHost
{
    internal sealed class RibbonBar : FlowLayoutPanel, IRibbonUI
    {
        private readonly object _addIn;
        private readonly XElement _tab;

        public RibbonBar(object addIn, string xml)
        {
            _addIn = addIn;
            Dock = DockStyle.Top;
            AutoSize = true;
            BackColor = Color.FromArgb(240, 244, 250);
            if (xml == null) return;
            XElement ui = XElement.Parse(xml);
            _tab = ui.Descendants(ui.Name.Namespace + "tab").FirstOrDefault();
            string onLoad = (string)ui.Attribute("onLoad");
            if (onLoad != null) Program.Call(_addIn, onLoad, this);
            Draw();
        }

        void IRibbonUI.Invalidate() => Draw();

        /// <summary>
        /// InvalidateControl ignores ControlID here and rebuilds the whole tab, calling every
        /// callback again; Office refreshes only the named control.
        /// </summary>
        void IRibbonUI.InvalidateControl(string ControlID) => Draw();

        private object Ask(XElement e, string callback) =>
            Program.Call(_addIn, (string)e.Attribute(callback), new RibbonControl((string)e.Attribute("id")));

        private string Label(XElement e) =>
            (string)e.Attribute("label") ?? (e.Attribute("getLabel") != null ? Ask(e, "getLabel") as string : null) ?? "";

        private bool Shown(XElement e) => e.Attribute("getVisible") == null || Ask(e, "getVisible") is true;

        private void Draw()
        {
            if (InvokeRequired) { BeginInvoke(new Action(Draw)); return; }
            SuspendLayout();
            foreach (Control old in Controls.Cast<Control>().ToList()) old.Dispose();
            if (_tab != null && Shown(_tab))
            {
                Controls.Add(new Label { Text = Label(_tab), Name = "tab", AutoSize = true, Padding = new Padding(6, 20, 6, 0), Font = new Font(Font, FontStyle.Bold) });
                foreach (XElement group in _tab.Elements(_tab.Name.Namespace + "group").Where(Shown))
                {
                    GroupBox box = new GroupBox { Text = Label(group), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                    FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new Point(3, 16), WrapContents = false };
                    // Only button elements are drawn, so other kinds of control in a group are
                    // skipped, whereas Office renders them.
                    foreach (XElement b in group.Elements(group.Name.Namespace + "button"))
                    {
                        string id = (string)b.Attribute("id"), action = (string)b.Attribute("onAction");
                        Button button = new Button { Text = Label(b), Name = id, AutoSize = true, TextImageRelation = TextImageRelation.ImageAboveText };
                        if (b.Attribute("getImage") != null) button.Image = Ask(b, "getImage") as Image;
                        button.Click += (s, e) => Program.Call(_addIn, action, new RibbonControl(id));
                        row.Controls.Add(button);
                    }
                    box.Controls.Add(row);
                    Controls.Add(box);
                }
            }
            ResumeLayout();
        }
    }
}
