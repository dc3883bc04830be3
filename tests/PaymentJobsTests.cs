using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Fitness1C;
using Get.Plugin.Fitness1C.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace Get.Plugin.Fitness1C.Tests
{
    public sealed class PaymentJobsTests : IDisposable
    {
        /// <summary>
        /// Kept as a field so tests can read the balance after the server debits it.
        /// </summary>
        private readonly Guest _guestInClub = new Guest { Phone = "+79160000001", Balance = 1000m, InClub = true };
        private readonly StringWriter _screen = new StringWriter();
        private readonly InMemoryFront _front;
        private readonly Fitness1CServer _server;
        private readonly Fitness1CPlugin _plugin;

        public PaymentJobsTests()
        {
            // StartServer runs before the plug-in is created and points the BaseURL setting at the
            // new port.
            _front = new InMemoryFront(Path.Combine(Path.GetTempPath(), "fitness1c-tests"), Settings.Default.UserPin);
            _server = StartServer(Settings.Default.BasicAuthPass);
            _plugin = new Fitness1CPlugin();
        }

        public void Dispose()
        {
            _plugin.Dispose();
            _server.Dispose();
        }

        [Fact]
        public void GuestInClubPaysTheOrderFromTheDeposit()
        {
            var order = _front.CreateOrder(1, 300m);

            // The number entered starts with +8 while the server stores +7, yet the test expects
            // the guest to be found and the 1000 balance shown, formatted with the current
            // culture's currency format.
            Collect(order, "+89160000001");
            Assert.Contains($"[Инфо] Баланс гостя: {1000m:C}", _screen.ToString());
            var paymentItem = AddPayment(order);
            // OnPaymentAdded is expected to raise the zero-sum item to the full order sum of 300.
            Assert.Equal(300m, paymentItem.Sum);
            Pay(order, paymentItem);

            // 1000 minus the 300 debited leaves 700.
            Assert.Equal(700m, _guestInClub.Balance);
        }

        /// <summary>
        /// Each case matches a guest set up in StartServer. An unknown number gets the server's own
        /// not-found text, +79160000002 is outside the club, and +79160000003 holds 100, which is
        /// below the 300 order.
        /// </summary>
        [Theory]
        [InlineData("+79990000000", "Клиент с телефоном +79990000000 не найден")]
        [InlineData("+79160000002", "Гость отсутствует на территории клуба.")]
        [InlineData("+79160000003", "На балансе недостаточно средств для оплаты заказа.")]
        public void CollectDataShowsWhyTheGuestCannotPay(string phone, string error)
        {
            Collect(_front.CreateOrder(1, 300m), phone);

            Assert.Contains("[Ошибка] ", _screen.ToString());
            Assert.Contains(error, _screen.ToString());
        }

        [Fact]
        public void CollectDataRefusesAnOrderWithAnotherPayment()
        {
            var order = _front.CreateOrder(1, 300m);
            // A 100 cash item already on the order must make CollectData refuse to mix payment
            // types.
            _front.AddPaymentItem(order, new PaymentType("Наличные"), 100m);

            Collect(order, "+79160000001");

            Assert.Contains("[Ошибка] Нельзя комбинировать тип оплаты \"1С Фитнес\".", _screen.ToString());
        }

        [Fact]
        public void WithoutACollectedGuestTheSumIsZeroAndPayFails()
        {
            var order = _front.CreateOrder(1, 300m);

            // Empty input makes the dialog return null, so no guest is collected, no popup
            // appears, and the item stays at zero.
            Collect(order, string.Empty);
            Assert.DoesNotContain("[", _screen.ToString());
            var paymentItem = AddPayment(order);
            Assert.Equal(0m, paymentItem.Sum);
            var ex = Assert.Throws<PaymentActionFailedException>(() => Fitness1CPlugin.PaymentProcessor.Pay(300m, order, paymentItem, Guid.NewGuid(), null, null, _front, null, View(string.Empty), null));

            Assert.Equal("Не найден клиент по указанному номеру.", ex.Message);
            Assert.Equal(1000m, _guestInClub.Balance);
        }

        [Fact]
        public void PayFailsWith1CMessageWhenTheWriteOffIsRefused()
        {
            // Both orders are collected while the balance is still 1000, so both pass the check
            // there. The first pay takes 800 and leaves 200, and the second write-off of 800 is
            // then refused by the server, whose message Pay must pass on.
            var first = _front.CreateOrder(1, 800m);
            var second = _front.CreateOrder(2, 800m);
            Collect(first, "+79160000001");
            Collect(second, "+79160000001");
            Pay(first, AddPayment(first));

            var ex = Assert.Throws<PaymentActionFailedException>(() => Pay(second, AddPayment(second)));

            Assert.StartsWith("Недостаточно средств", ex.Message);
            Assert.Equal(200m, _guestInClub.Balance);
        }

        [Fact]
        public void WrongApiPasswordEndsInAnErrorPopup()
        {
            // A second server on a new port checks a different password. BaseURL now points at it,
            // and a new plug-in is built after it. The server answers with 401 and its own
            // message, and both must appear in the error popup.
            using (StartServer("другой пароль"))
            using (new Fitness1CPlugin())
            {
                Collect(_front.CreateOrder(1, 300m), "+79160000001");
            }

            Assert.Contains("[Ошибка] ", _screen.ToString());
            Assert.Contains("401", _screen.ToString());
            Assert.Contains("Неверный логин или пароль", _screen.ToString());
        }

        private Fitness1CServer StartServer(string password)
        {
            // Port 0 makes the OS pick a free port. The listener is stopped again so HttpListener
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Settings.Default["BaseURL"] = $"http://127.0.0.1:{port}";
            return new Fitness1CServer($"http://127.0.0.1:{port}/", Settings.Default.BasicAuthUser, password, new[]
            {
                _guestInClub,
                new Guest { Phone = "+79160000002", Balance = 1000m, InClub = false },
                new Guest { Phone = "+79160000003", Balance = 100m, InClub = true },
            });
        }

        private TextViewManager View(string input)
        {
            // The line break lets ReadLine return the text. An empty string then reads as empty,
            // which the dialog turns into a null result.
            return new TextViewManager(new StringReader(input + Environment.NewLine), _screen);
        }

        private void Collect(IOrder order, string phone)
        {
            // The cast is needed because only the concrete PaymentType exposes an Id.
            var paymentTypeId = ((PaymentType)_front.GetActivePaymentTypes(Fitness1CPlugin.PaymentProcessor).Single()).Id;
            Fitness1CPlugin.PaymentProcessor.CollectData(order.Id, paymentTypeId, null, null, View(phone), null);
        }

        private IPaymentItem AddPayment(IOrder order)
        {
            var paymentItem = _front.AddPaymentItem(order, _front.GetActivePaymentTypes(Fitness1CPlugin.PaymentProcessor).Single(), 0m);
            Fitness1CPlugin.PaymentProcessor.OnPaymentAdded(order, paymentItem, null, _front, null, View(string.Empty), null);
            return paymentItem;
        }

        private void Pay(IOrder order, IPaymentItem paymentItem)
        {
            Fitness1CPlugin.PaymentProcessor.Pay(paymentItem.Sum, order, paymentItem, Guid.NewGuid(), null, null, _front, null, View(string.Empty), null);
        }
    }
}
