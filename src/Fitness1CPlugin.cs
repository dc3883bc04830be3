/*
 * Registers one payment processor with the front API when the plugin is constructed, and logs any
 * exception that escapes the app domain or goes unobserved in a task. The processor is kept in a
 * static field because it looks up its own active payment types through that field. The
 * registration handle is kept so that Dispose can release it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Get.Plugin.Fitness1C.Models;

namespace Get.Plugin.Fitness1C
{
    [PluginLicenseModuleId(21016318)]
    public class Fitness1CPlugin : IFrontPlugin
    {
        public static PaymentProcessor PaymentProcessor;
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        public Fitness1CPlugin()
        {
            PaymentProcessor = new PaymentProcessor();
            _subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(PaymentProcessor, false));

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unobserver exception in task scheduler", e.Exception);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unhandled exception in app domain", (Exception)e.ExceptionObject);
        }

        public void Dispose()
        {
            foreach (var s in _subscriptions)
            {
                s.Dispose();
            }
        }
    }
}
