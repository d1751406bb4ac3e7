using System;

namespace UIFlow.Server.Utils
{
    public static class Env
    {
        // The folder that holds the program: uiflow.db and app.info live there.
        public static string GetWorkDir()
        {
            return AppContext.BaseDirectory;
        }
    }
}
