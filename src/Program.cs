/*
 * Entry point. It lets Velopack run its startup handling first, then creates and runs the WPF App.
 */
using System;
using BRIREREL.Services;
using Velopack;

namespace BRIREREL
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            VelopackApp.Build()
                .OnAfterInstallFastCallback(_ => LegacyInstall.Remove())
                .Run();
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
