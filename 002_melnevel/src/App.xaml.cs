/*
 * Hooks the current application domain's unhandled-exception event when the application object is
 * constructed, logging each such exception's message, stack trace and termination flag.
 */
using System;
using System.Windows;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App() {
            AppDomain.CurrentDomain.UnhandledException += (s, args) => {

                // ExceptionObject is declared as object, so it is cast to reach Message and
                // StackTrace.
                Exception problem = (Exception)args.ExceptionObject;

                Extra.ev_log($"General exception {problem.Message}\n{problem.StackTrace}\nTerminating {args.IsTerminating}", true);
            };
            
        }
    }
}
