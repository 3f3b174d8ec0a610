// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure.Interfaces): the monitor pane and the utilities pane.
using System;
using System.Threading;

namespace PrisaDex.MLInfrastructure.Interfaces
{
    /// <summary>Hands out the entries (templates) of the monitor pane, one per driver.</summary>
    public interface IMonitorPaneTemplateService
    {
        /// <summary>Adds an entry for <paramref name="driver"/> and returns its id.</summary>
        string AddTemplate(object driver);

        /// <summary>The entry with the given id.</summary>
        IMonitorPaneTemplate GetTemplate(string templateId);
    }

    /// <summary>One entry of the monitor pane: a header, a status line and a refresh timer.</summary>
    public interface IMonitorPaneTemplate
    {
        string Header { get; set; }

        string Status { get; set; }

        bool StatusVisible { get; set; }

        string StatusTooltip { get; set; }

        bool StatusTooltipVisible { get; set; }

        bool ValueVisible { get; set; }

        bool ConnectionSwitchEnabled { get; set; }

        /// <summary>Ticks while the entry is shown, so the driver can refresh it.</summary>
        RefreshTimer RefreshTimer { get; }
    }

    /// <summary>The utilities pane, where drivers may add tools.</summary>
    public interface IUtilityTemplateService
    {
    }

    /// <summary>
    /// A timer that raises <see cref="Tick"/> every <see cref="Interval"/> once started (on a
    /// thread-pool thread; the host's own timer runs on the UI thread).
    /// </summary>
    public sealed class RefreshTimer
    {
        private Timer timer;

        /// <summary>Raised on each tick.</summary>
        public event EventHandler Tick;

        /// <summary>The time between ticks.</summary>
        public TimeSpan Interval { get; set; }

        /// <summary>Starts ticking.</summary>
        public void Start()
        {
            Stop();
            timer = new Timer(_ => Tick?.Invoke(this, EventArgs.Empty), null, Interval, Interval);
        }

        /// <summary>Stops ticking.</summary>
        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
