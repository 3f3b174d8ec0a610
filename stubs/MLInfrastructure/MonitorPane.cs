// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure): the monitor pane service that holds the drivers' entries.
using System.Collections.Generic;
using PrisaDex.MLInfrastructure.Interfaces;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>Keeps the monitor pane entries in memory.</summary>
    public sealed class MonitorPaneTemplateService : IMonitorPaneTemplateService
    {
        private readonly Dictionary<string, MonitorPaneTemplate> templates = new Dictionary<string, MonitorPaneTemplate>();

        /// <summary>The entries in the order they were added.</summary>
        public IEnumerable<MonitorPaneTemplate> Templates => templates.Values;

        public string AddTemplate(object driver)
        {
            var id = "template" + (templates.Count + 1);
            templates.Add(id, new MonitorPaneTemplate());
            return id;
        }

        public IMonitorPaneTemplate GetTemplate(string templateId)
        {
            return templates[templateId];
        }
    }

    /// <summary>One monitor pane entry.</summary>
    public sealed class MonitorPaneTemplate : IMonitorPaneTemplate
    {
        public string Header { get; set; }

        public string Status { get; set; }

        public bool StatusVisible { get; set; }

        public string StatusTooltip { get; set; }

        public bool StatusTooltipVisible { get; set; }

        public bool ValueVisible { get; set; }

        public bool ConnectionSwitchEnabled { get; set; }

        public RefreshTimer RefreshTimer { get; } = new RefreshTimer();
    }
}
