/*
 * Shows a tray icon that appears when the agent starts and hides when it stops, with a tooltip
 * that switches between server and dev wording as dev components start and stop. A left click
 * starts the dev components, or opens the guide page once they are running. Agent events are
 * marshalled onto the UI thread, so the click handler and the event handler share the dev flag
 * there without locking.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Agent
{
    public class AgentNotifyService
    {
        private const string AGENT_GUIDE_URL = "https://kb.fenvalio.com/display/RPAe/Server+Components";

        private readonly ILog _logger;
        private readonly NotifyIcon _notifyIcon;
        private readonly AgentService _agentService;
        private readonly AgentConfig _agentConfig;
        private readonly SynchronizationContext _uiContext;

        /// <summary>
        /// Written only by the event handler on the UI thread, and it decides what a left click
        /// does.
        /// </summary>
        private bool _devStarted;

        public AgentNotifyService(ILog logger, AgentService agentService, AgentConfig agentConfig)
        {
            _logger = logger;
            _agentConfig = agentConfig;
            // Captures the message loop of the thread that runs this constructor, which is where
            // every posted agent event will execute.
            _uiContext = new WindowsFormsSynchronizationContext();

            // The icon stays hidden until the agent reports Start, and its image comes from the
            // executing assembly's file.
            _notifyIcon = new NotifyIcon() {
                Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location),
                Visible = false
            };
            SetNotifyIconText(Localization.Resource.ResourceManager.GetString("IconNotifyTextServer", _agentConfig.ApplicationCulture).Replace("{PRODUCT_NAME}", "RPA Express Developer"));
            _notifyIcon.MouseClick += NotifyIcon_MouseClick;

            _agentService = agentService;
            // Agent events come from worker threads; the icon belongs to the thread that runs the
            // message loop, which must also create its window.
            _agentService.AgentEvent += agentEventType => _uiContext.Post(_ => AgentService_AgentEvent(agentEventType), null);
        }

        private void NotifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _logger.Info("Click Notify icon");
                try
                {
                    if (_devStarted)
                    {
                        _logger.InfoFormat("Open url '{0}'", AGENT_GUIDE_URL);
                        // Process.Start with a URL opens it in the shell's default handler.
                        Process.Start(AGENT_GUIDE_URL);
                    }
                    else
                    {
                        // Failures here are logged by the catch below instead of escaping into the
                        // message loop.
                        _agentService.StartDev();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Click Notify icon error", ex);
                }
            }
        }

        private void AgentService_AgentEvent(AgentEventType agentEventType)
        {
            switch (agentEventType)
            {
                case AgentEventType.Start:
                {
                    _notifyIcon.Visible = true;
                    break;
                }
                case AgentEventType.Stop:
                {
                    _notifyIcon.Visible = false;
                    break;
                }
                case AgentEventType.StartDev:
                {
                    _devStarted = true;
                    SetNotifyIconText(Localization.Resource.ResourceManager.GetString("IconNotifyTextDev", _agentConfig.ApplicationCulture));
                    break;
                }
                case AgentEventType.StopDev:
                {
                    _devStarted = false;
                    SetNotifyIconText(Localization.Resource.ResourceManager.GetString("IconNotifyTextServer", _agentConfig.ApplicationCulture).Replace("{PRODUCT_NAME}", "RPA Express Developer"));
                    break;
                }
            }
        }

        private void SetNotifyIconText(string text)
        {
            // NotifyIcon.Text rejects text of 64 characters or more, so longer text is written
            // straight into the private field, bypassing that check.
            if (text.Length < 64)
            {
                _notifyIcon.Text = text;
            }
            else
            {
                // The shell tooltip buffer holds 128 characters including the terminator, so text
                // is cut to 127; a 200-character string keeps its first 127.
                if (text.Length >= 128)
                {
                    text = text.Substring(0, 127);
                }

                var notifyIconType = typeof(NotifyIcon);
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                notifyIconType.GetField("text", flags).SetValue(_notifyIcon, text);

                // UpdateIcon is invoked only once the icon has been added to the shell; before
                // that, only the field is set.
                if ((bool)notifyIconType.GetField("added", flags).GetValue(_notifyIcon))
                {
                    notifyIconType.GetMethod("UpdateIcon", flags).Invoke(_notifyIcon, new object[] { true });
                }
            }
        }
    }
}
