/*
 * Runs one payment of the plug-in's payment type from the console against an in-memory front, with
 * the order sum taken from the first argument and parsed with the invariant culture, so a dot is
 * the decimal separator. The calls follow the front's order: CollectData asks for input through
 * the console view, then a zero-sum payment item is added and OnPaymentAdded runs, then Pay is
 * called. A refused payment is printed rather than thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Get.Plugin.Fitness1C;
using Get.Plugin.Fitness1C.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The front is built before the plug-in because its constructor fills the static
            // PluginContext, and the payment type the plug-in registers must land in this front
            // for the Single call below.
            var front = new InMemoryFront(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), Settings.Default.UserPin);
            var plugin = new Fitness1CPlugin();
            var processor = Fitness1CPlugin.PaymentProcessor;
            var paymentType = (PaymentType)front.GetActivePaymentTypes(processor).Single();
            var viewManager = new TextViewManager(Console.In, Console.Out);
            var order = front.CreateOrder(1, decimal.Parse(args[0], CultureInfo.InvariantCulture));

            processor.CollectData(order.Id, paymentType.Id, null, null, viewManager, null);
            var paymentItem = front.AddPaymentItem(order, paymentType, 0);
            processor.OnPaymentAdded(order, paymentItem, null, front, null, viewManager, null);
            try
            {
                // The sum is read from the item after OnPaymentAdded, not from the zero it was
                // created with.
                processor.Pay(paymentItem.Sum, order, paymentItem, Guid.NewGuid(), null, null, front, null, viewManager, null);
                Console.WriteLine($"Оплачено: {paymentItem.Sum}");
            }
            catch (PaymentActionFailedException ex)
            {
                Console.WriteLine($"Оплата не прошла: {ex.Message}");
            }

            plugin.Dispose();
        }
    }
}
