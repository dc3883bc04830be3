// Stand-in for the POS front: a plain in-memory front that loads the plug-in for the example and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public sealed class InMemoryFront : IOperationService, ILog, IIntegrationService
    {
        private readonly Dictionary<Guid, Order> _orders = new Dictionary<Guid, Order>();
        private readonly Dictionary<IPaymentProcessor, PaymentType> _paymentTypes = new Dictionary<IPaymentProcessor, PaymentType>();
        private readonly HashSet<string> _userPins;
        private readonly string _dataStorageDirectory;

        public InMemoryFront(string dataStorageDirectory, params string[] userPins)
        {
            _dataStorageDirectory = Directory.CreateDirectory(dataStorageDirectory).FullName;
            _userPins = new HashSet<string>(userPins);
            PluginContext.Operations = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
        }

        public IOrder CreateOrder(int number, decimal sum)
        {
            var order = new Order(number, sum);
            _orders.Add(order.Id, order);
            return order;
        }

        public IPaymentItem AddPaymentItem(IOrder order, IPaymentType type, decimal sum)
        {
            var item = new PaymentItem(type, sum);
            _orders[order.Id].Payments.Add(item);
            return item;
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentSystem, bool canPaySilently)
        {
            _paymentTypes.Add(paymentSystem, new PaymentType(paymentSystem.PaymentSystemName));
            return new Registration(() => _paymentTypes.Remove(paymentSystem));
        }

        public IOrder GetOrderById(Guid orderId)
        {
            return _orders[orderId];
        }

        public IEnumerable<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentSystem)
        {
            return _paymentTypes.TryGetValue(paymentSystem, out var type) ? new[] { type } : new PaymentType[0];
        }

        public ICredentials AuthenticateByPin(string pin)
        {
            if (!_userPins.Contains(pin))
            {
                throw new InvalidOperationException("Неверный пин-код.");
            }

            return new Credentials();
        }

        public IEditSession CreateEditSession()
        {
            return new EditSession();
        }

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            if (!(credentials is Credentials))
            {
                throw new InvalidOperationException("Нет прав на изменение заказа.");
            }

            ((EditSession)editSession).Changes.ForEach(change => change());
        }

        public void Info(string message) => Console.WriteLine("INFO  " + message);

        public void Warn(string message) => Console.WriteLine("WARN  " + message);

        public void Error(string message) => Console.WriteLine("ERROR " + message);

        public void Error(string message, Exception exception) => Error(message + ": " + exception);

        public string GetDataStorageDirectoryPath() => _dataStorageDirectory;

        private sealed class Order : IOrder
        {
            public Order(int number, decimal resultSum)
            {
                Number = number;
                ResultSum = resultSum;
            }

            public Guid Id { get; } = Guid.NewGuid();

            public int Number { get; }

            public decimal ResultSum { get; }

            public List<IPaymentItem> Payments { get; } = new List<IPaymentItem>();

            IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
        }

        private sealed class PaymentItem : IPaymentItem
        {
            public PaymentItem(IPaymentType type, decimal sum)
            {
                Type = type;
                Sum = sum;
            }

            public IPaymentType Type { get; }

            public decimal Sum { get; set; }
        }

        private sealed class EditSession : IEditSession
        {
            public List<Action> Changes { get; } = new List<Action>();

            public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order)
            {
                Changes.Add(() => ((PaymentItem)paymentItem).Sum = sum);
            }
        }

        private sealed class Credentials : ICredentials
        {
        }

        private sealed class Registration : IDisposable
        {
            private readonly Action _dispose;

            public Registration(Action dispose)
            {
                _dispose = dispose;
            }

            public void Dispose() => _dispose();
        }
    }

    public sealed class PaymentType : IPaymentType
    {
        public PaymentType(string name)
        {
            Name = name;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public string Name { get; }
    }

    public sealed class TextViewManager : IViewManager
    {
        private readonly TextReader _input;
        private readonly TextWriter _output;

        public TextViewManager(TextReader input, TextWriter output)
        {
            _input = input;
            _output = output;
        }

        public InputDialogResult ShowExtendedInputDialog(string title, string subtitle, ExtendedInputDialogSettings settings)
        {
            _output.WriteLine(title + ":");
            var phone = _input.ReadLine();
            return string.IsNullOrEmpty(phone) ? null : new PhoneInputDialogResult(phone);
        }

        public void ShowOkPopup(string title, string message) => _output.WriteLine($"[{title}] {message}");

        public void ShowClosePopup(string title, string message) => ShowOkPopup(title, message);
    }
}
