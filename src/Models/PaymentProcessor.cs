using System;
using System.Linq;
using System.IO;
using Get.Plugin.Fitness1C.Models.DTOs;
using Common.Cache;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;


namespace Get.Plugin.Fitness1C.Models
{
    /// <summary>
    /// Payment type that debits a fitness-club deposit, with the guest found by phone. CollectData
    /// looks up the client and caches it per order. OnPaymentAdded then sets the item to the full
    /// order sum or to 0, and Pay performs the write-off. Deriving from MarshalByRefObject makes
    /// the instance pass by reference across AppDomain boundaries.
    /// </summary>
    public sealed class PaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        // Это ключ, который Вы должны будете указать в CloudConfig-e для процессинга
        public string PaymentSystemKey { get; } = "1С Фитнес";

        // Это имя, которое в будущем будет отображаться в процессинге на Вашей машине
        public string PaymentSystemName { get; } = "1C Fitness API";

        private FitnessApiClient _fitnessApiClient = new FitnessApiClient();

        // сохраняем данные клиента по заказу
        private static readonly SerializableCache<Guid, (Balance balance, string phone)> _clientsInOrders = new SerializableCache<Guid, (Balance balance, string phone)>(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "clientsInOrders.json"));

        /// <summary>
        /// >> Action >> Payment >> 1
        /// <br/>
        /// Dialog for entering additional settings, like a phone number of restaurant`s guest.
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Every failure here is shown in a popup and logged, never rethrown, so the cashier
            // can still add the item. With no cached client, OnPaymentAdded sets the sum to 0, and
            // Pay then returns without any write-off.
            try
            {
                // Cleared first so that a client cached by an earlier attempt on this order is not
                // reused when this attempt is cancelled or fails.
                _clientsInOrders.Delete(orderId);

                IOrder order = PluginContext.Operations.GetOrderById(orderId);

                PluginContext.Log.Info($"============ CollectData(order #{order.Number} - {orderId}) ============");

                // мешаем оплатить заказ по данному типу оплаты если есть другие типы оплаты
                if (!CanPayOrderByDepositSum(order))
                {
                    // Like every message thrown in this block, this one reaches the cashier
                    // through the catch below.
                    throw new Exception($"Нельзя комбинировать тип оплаты \"{PaymentSystemKey}\".\nУдалите добавленные платежи в заказе и повторите.");
                }


                ExtendedInputDialogSettings settings = new ExtendedInputDialogSettings
                {
                    EnablePhone = true,
                    TabTitlePhone = "Введите номер телефона гостя",
                };
                var dialogResult = viewManager.ShowExtendedInputDialog("Введите номер телефона гостя", string.Empty, settings) as PhoneInputDialogResult;
                // A cancelled dialog, or a result of another type, leaves no client cached for the
                // order.
                if (dialogResult == null)
                    return;

                string phone = dialogResult.PhoneNumber;
                // Every "+8" in the string is replaced. Example: "+89001234567" becomes
                // "+79001234567".
                if (phone.Contains("+8"))
                {
                    phone = phone.Replace("+8", "+7");
                }

                var clientDataResult = _fitnessApiClient.GetBalance(phone);
                if (clientDataResult.balance != null)
                {
                    var clientBalance = clientDataResult.balance;

                    // The balance is compared with the order total as it stands now.
                    // OnPaymentAdded and Pay check again, against this same cached balance rather
                    // than a fresh one.
                    if (!CanPayOrderByDepositSum(clientBalance, order, out string errorString))
                    {
                        throw new Exception(errorString);
                    }

                    // Stored only after every check has passed.
                    _clientsInOrders.AddOrUpdate(orderId, (clientBalance, phone));

                    // Informational only. The amount of the payment item is set later, in
                    // OnPaymentAdded.
                    viewManager.ShowOkPopup("Инфо", $"Баланс гостя: {clientBalance.Balane:C}");
                }
                else
                {
                    string error = string.Empty;
                    if (clientDataResult.respSt != null)
                    {
                        error = clientDataResult.respSt.ErrorMessage;
                    }
                    else
                    {
                        error = clientDataResult.error;
                    }
                    // A status message from a 200 reply takes precedence over the transport error
                    // text.
                    throw new Exception(error);
                }
            }
            catch (Exception ex)
            {
                viewManager.ShowClosePopup("Ошибка", ex.Message);
                PluginContext.Log.Error($"{ex}");
            }
        }
        /// <summary>
        /// >> Action >> Payment >> 2
        /// <br/>
        /// This method is called when a monetary amount (payment item) is entered in the order.
        /// Use it to display the total amount.
        /// <b>I don't know why, but you have to create new edit session here.
        /// Otherwise order won't saved with paymentItem.</b>
        /// </summary>
        /// <param name="order"></param>
        /// <param name="paymentItem"></param>
        /// <param name="cashier"></param>
        /// <param name="operationService"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

            PluginContext.Log.Info($"============ OnPaymentAdded(order #{order.Number} - {order.Id}) ============");

            decimal sum;

            // A failed lookup or check throws a bare exception only to reach the catch, which sets
            // the sum to 0. Otherwise the item gets the whole ResultSum, never a part of it.
            try
            {
                if (!_clientsInOrders.TryGetById(order.Id, out var pair))
                {
                    throw new Exception();
                }

                // мешаем оплатить заказ по данному типу оплаты если есть другие типы оплаты
                if (!CanPayOrderByDepositSum(order))
                {
                    throw new Exception();
                }

                if (!CanPayOrderByDepositSum(pair.balance, order, out string errorString))
                {
                    throw new Exception();
                }

                // Example: an order total of 1250.00 with a balance of 2000.00 sets the item to
                // 1250.00.
                sum = order.ResultSum;
            }
            catch (Exception)
            {
                sum = 0;
            }

            PluginContext.Log.Warn($"Added payment sum: {sum}");


            // Changes are submitted as the user identified by the UserPin setting, not as the
            // cashier.
            IEditSession editSession = operationService.CreateEditSession();
            // The same sum is passed for all three amounts.
            editSession.ChangePaymentItemSum(sum, sum, sum, paymentItem, order);
            operationService.SubmitChanges(PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.UserPin), editSession);
        }


        // Это метод, в котором Вы производите оплату онлайн
        // Если возникает исключительная ситуация, то нужно кинуть PaymentActionFailedException
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info($"============ Pay(order #{order.Number} - {order.Id}) ============");

            // Every failure, including a transport AggregateException, is rethrown as
            // PaymentActionFailedException carrying the message.
            try
            {
                // для комбинированных оплат
                if (sum == decimal.Zero)
                    return;

                // проверка
                if (!_clientsInOrders.TryGetById(order.Id, out var pair))
                {
                    // Reached when CollectData cached nothing for this order, e.g. after a
                    // cancelled dialog, while the sum is nonzero.
                    throw new Exception("Не найден клиент по указанному номеру.");
                }

                // мешаем оплатить заказ по данному типу оплаты если есть другие типы оплаты
                if (!CanPayOrderByDepositSum(order))
                {
                    // Repeated here because other payments may have been added after CollectData
                    // ran.
                    throw new Exception($"Нельзя комбинировать тип оплаты \"{paymentItem.Type.Name}\".\nУдалите добавленные платежи в заказе и повторите.");
                }

                // проверка баланса клиента на возможность оплаты
                if (!CanPayOrderByDepositSum(pair.balance, order, out string errorString))
                {
                    // Compared with the balance cached by CollectData. The service is not queried
                    // again before the write-off.
                    throw new Exception(errorString);
                }

                // оплата
                var apiResult = _fitnessApiClient.WriteOff(new WriteOffDeposit(pair.phone, sum));

                // The write-off sends the cached phone and the sum the host passed in, not
                // ResultSum. Transport errors and non-200 replies arrive in error.
                if (!string.IsNullOrEmpty(apiResult.error))
                {
                    throw new Exception(apiResult.error);
                }

                // Any other Status, or a null status, counts as a successful write-off.
                if (apiResult.respSt != null &&  apiResult.respSt.Status == "Error")
                {
                    throw new Exception(apiResult.respSt.ErrorMessage);
                }

                PluginContext.Log.Info($"Order #{order.Number} paid successfully.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex.Message}");
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// Запрет комбинирования оплат типа "Депозиты" с прочими типами оплат.
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private bool CanPayOrderByDepositSum(IOrder order)
        {
            // Every active type bound to this processor counts as its own, so such types may be
            // combined with each other.
            var paymentTypes = PluginContext.Operations.GetActivePaymentTypes(Fitness1CPlugin.PaymentProcessor).ToList();

            // Example: a cash payment of 100 plus this type sums to 100 and blocks. A cash item at
            // 0, or a negative total, does not block.
            var sumOtherPayments = order.Payments.Where(x => !paymentTypes.Contains(x.Type)).Sum(x => x.Sum);
            if (sumOtherPayments > 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Проверка на возможность оплаты заказа.
        /// </summary>
        /// <param name="clientBalance"></param>
        /// <param name="order"></param>
        /// <param name="errorString"></param>
        /// <returns></returns>
        private bool CanPayOrderByDepositSum(Balance clientBalance, IOrder order, out string errorString)
        {
            // Stays empty on success. Otherwise the message is shown to the cashier or passed into
            // PaymentActionFailedException.
            errorString = string.Empty;

            // нет такого клиента

            if (clientBalance == null)
            {
                // The checks run in order (client missing, not in club, insufficient balance), and
                // the first failure decides the message.
                errorString = "Не найден клиент по указанному номеру.";
                return false;
            }

            // не в клубе

            if (!clientBalance.InClub)
            {
                errorString = "Гость отсутствует на территории клуба.";
                return false;
            }

            // проверка баланса

            if (clientBalance.Balane < order.ResultSum)
            {
                // An equal balance is enough: 500.00 against an order of 500.00 passes, while
                // 499.99 fails. The balance is formatted with the current culture's currency
                // format.
                errorString = $"Баланс гостя: {clientBalance.Balane:C}\nНа балансе недостаточно средств для оплаты заказа.";
                return false;
            }

            // можно платитиь

            return true;
        }


        /// <summary>
        /// >> Action >> Payment >> SILENT
        /// <br></br>
        /// Emergency cancel operation. Typically, is better to do nothing.
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="transactionId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // do nothing
        }
        /// <summary>
        /// >> Action >> Payment >> SILENT
        /// <br></br>
        /// Emergency cancel operation (silently). Typically, is better to do nothing.
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="transactionId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="context"></param>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // do nothing
        }
        /// <summary>
        /// >> Action >> Payment >> SILENT
        /// <br></br>
        /// This method is called for correcting the entered amount in the order. Nothing special.
        /// </summary>
        /// <param name="order"></param>
        /// <param name="paymentItem"></param>
        /// <param name="cashier"></param>
        /// <param name="operationService"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // do nothing
            return false;
        }
        /// <summary>
        /// >> Action >> Payment >> SILENT
        /// <br></br>
        /// Payment by this type, but SILENT, i.e. without a confirmation, without print and without anything popups or dialogs.
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="order"></param>
        /// <param name="paymentItem"></param>
        /// <param name="transactionId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="context"></param>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // do nothing
        }
        /// <summary>
        /// Return payment to client (bank).
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="transactionId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // do nothing
        }
        /// <summary>
        /// Return payment to client (bank) when no order specified! Nothing special.
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            // do nothing
        }

        /// <summary>
        /// Returns false for every sum and order.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Nothing to release: ApiRequest creates and disposes its HttpClient on every call.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
