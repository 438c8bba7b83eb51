/*
 * Adds a one-time argument on first run. While a marker value is absent from the current user's
 * registry, the command line gets ' -clearPersistedState'. After the first successful launch the
 * marker is written, so later launches use the plain arguments.
 */
using log4net;
using Microsoft.Win32;
using System;

namespace Agent.Processes
{
    public class StudioManagedProcess: ManagedProcess
    {
        //задаем констатной значение ключа, в котором будет значение, является ли это первым запуском RPADevStudio
        private static readonly string STUDIO_ALREADY_RUN_REGKEY = @"HKEY_CURRENT_USER\Software\Classes\AppID\{429C722C-3BCB-4747-B634-DE6C40CD5046}";
        /// <summary>
        /// Read by the base LaunchProcess when it builds startInfo, and again whenever the process
        /// is serialized, with a registry query each time.
        /// </summary>
        public override string Arguments
        {
            get
            {
                if (IsStudioRunFirstTimeForCurrentUser())
                    return base.Arguments + " -clearPersistedState";
                else
                    return base.Arguments;
            }
        }

        public StudioManagedProcess(ILog logger):base(logger)
        {
        }

        protected override bool LaunchProcess(bool restart)
        {
            // The base launch reads Arguments while the marker is still absent, and only then is
            // the marker written. With base arguments '-x', the first launch runs '-x
            // -clearPersistedState' and later launches run '-x'.
            bool res = base.LaunchProcess(restart);
            if (res && IsStudioRunFirstTimeForCurrentUser())
            {
                //после запуска студии - сохраняем информацию запуска студии
                SaveStudioAlreadyRunForCurrentUser();
            }
            return res;
        }

        private bool IsStudioRunFirstTimeForCurrentUser()
        {
            try
            {
                // A null result means the key or its default value is missing. A read error
                // returns false, so no flag is added and no marker is written.
                return Registry.GetValue(STUDIO_ALREADY_RUN_REGKEY, "", null) == null;
            }
            catch(Exception ex)
            {
                _logger.Error("Cannot get info about Studio execution for current user", ex);
                return false;
            }
        }

        private void SaveStudioAlreadyRunForCurrentUser()
        {
            try
            {
                _logger.Info("Save info that Studio was launched for current user");
                // Stores the text '1' as the key's default value. A failure is only logged, so the
                // next launch is treated as a first run again.
                Registry.SetValue(STUDIO_ALREADY_RUN_REGKEY, "", "1");
            }
            catch (Exception ex)
            {
                _logger.Error("Cannot save info about Studio fisrt launch for current user", ex);
            }
        }
    }
}
