/*
 * Lets bonus points be spent as a payment type. When the payment is added, the cashier enters how
 * many bonuses to write off, capped by a remote recalculation. When the order is paid, it is sent
 * to the remote service. When the payment is deleted or returned, the write-off is cancelled.
 * Per-order guest data comes from QuasanixClientHelper and CustomDataHandler, keyed by order id,
 * and the resolved credentials and payment type are written into static fields of CaldeLinPlugin
 * that later steps read. Failures while adding remove the payment item again, while failures while
 * paying or returning surface as PaymentActionFailedException with a cashier-facing message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Get.Front.CaldeLin.DTOs;
using Get.Front.CaldeLin.Exceptions;
using Get.Front.CaldeLin.Extensions;
using Get.Front.CaldeLin.Handlers;
using Get.Front.CaldeLin.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;

namespace Get.Front.CaldeLin.Processors
{
    /// <summary>
    /// Implements the plugin payment interface. Only adding, paying, deleting and returning do real
    /// work; the other members are empty or return fixed values.
    /// </summary>
    class PaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Counts consecutive EntityModifiedException retries and is shared by
        /// DeletePaymentFromOrder and ChangePaymentSum. It is reset after a success or after giving
        /// up, but any other exception leaves it at its current value for the next call of either
        /// method.
        /// </summary>
        private int _retryAttempts;       

        /// <summary>
        /// Key and display name are the same string.
        /// </summary>
        public string PaymentSystemKey => "CaldeLin API";

        public string PaymentSystemName => "CaldeLin API";

        /// <summary>
        /// Returns true for every sum, order and payment type. PaySilently then runs the same
        /// checks as Pay, but without a view manager.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return true;
        }

        /// <summary>
        /// Runs when the cashier adds this payment type. It validates settings and guest data, asks
        /// the remote service for the maximum, prompts for an amount and sets the item's sum, or
        /// removes the item when any step fails or is cancelled.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // Если заказ создан на другом хосте или в принципе не отправлен - выходим.
                if (PluginContext.Operations.GetHostTerminal().Id != order.LastChangedTerminalId)
                    return;

                // Fills the static CaldeLinPlugin.Credentials, which DeletePaymentFromOrder and
                // ChangePaymentSum pass to the operation service. The exception thrown here is
                // caught below, which removes the payment and rethrows it.
                if (!PluginSettingsHelper.TryGetCredentials(out CaldeLinPlugin.Credentials))
                    throw new PaymentActionFailedException("Некорректный пин-код в настройках конфигурации плагина. Исправьте пин-код и попробуйте еще раз.");

                // Проверим установку типа оплаты.
                if (!PluginSettingsHelper.TryGetPayment(CaldeLinPlugin.PaymentProcessor, out CaldeLinPlugin.PaymentType))
                {
                    // Unlike the credential check, a missing payment type is reported in a popup
                    // and handled here without throwing.
                    viewManager.ShowErrorPopup("Тип оплаты не настроен. Настройте тип оплаты и попробуйте еще раз.");
                    this.DeletePaymentFromOrder(order, paymentItem, operationService);
                    return;
                }

                // Проверим наличие гостя.
                if (!QuasanixClientHelper.TryGetQuasanixClientFromOrder(order, out var customData) ||  customData == null)
                {
                    viewManager.ShowErrorPopup("Информация о госте не найдена в заказе. Тип оплаты будет удален.");
                    this.DeletePaymentFromOrder(order, paymentItem, operationService);
                    return;
                }

                // Если заказ был закрыт ранее - отправлять не будем.
                if (customData.OrderClosed)
                {
                    // The message says the previously added amount will be reused instead of
                    // contacting the service again.
                    viewManager.ShowErrorPopup("Заказ уже был закрыт ранее. Применена ранее добавленная сумма на оплату.");
                    // A closed order gets a fixed sum: sum, minimum and maximum all equal the
                    // stored written-off amount, so 150 stored bonuses gives 150/150/150 and the
                    // cashier cannot edit it.
                    this.ChangePaymentSum(customData.WriteOffBonuses, customData.WriteOffBonuses, customData.WriteOffBonuses, order, paymentItem, operationService);
                    return;
                }

                // Calculate lets network and authorization errors through to the first catch
                // below. It turns other failures into PaymentActionFailedException, which the
                // second catch handles by removing the payment and rethrowing.
                customData.TotalBonuses = this.Calculate(customData, order, viewManager);
                if (customData.TotalBonuses == 0)
                {
                    viewManager.ShowErrorPopup("Максимальная сумма бонусов для данного гостя равна нулю. Тип оплаты будет удален.");
                    this.DeletePaymentFromOrder(order, paymentItem, operationService);
                    return;
                }

                // The dialog is prefilled with the maximum. Any result that is not a number result
                // (for example a cancelled dialog) or an entered 0 removes the payment.
                if (!(viewManager.ShowInputDialog("Введите количество", InputDialogTypes.Number, customData.TotalBonuses) is NumberInputDialogResult inputDialogResult) || inputDialogResult.Number == 0)
                {
                    this.DeletePaymentFromOrder(order, paymentItem, operationService);
                    return;
                }

                // Entries above the maximum are clamped: with 300 available and 500 entered, 300
                // is written off.
                int writeOffBonuses = inputDialogResult.Number > customData.TotalBonuses ? customData.TotalBonuses : inputDialogResult.Number;

                // Minimum 0 and maximum TotalBonuses let the sum be edited later only within that
                // range.
                this.ChangePaymentSum(writeOffBonuses, 0, customData.TotalBonuses, order, paymentItem, operationService);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is WebException || ex is AuthorizeException)
            {
                // Connectivity and authorization failures are not propagated; the cashier sees a
                // hint and the payment is removed.
                viewManager.ShowErrorPopup("Проверьте подключение к интернету.");
                this.DeletePaymentFromOrder(order, paymentItem, operationService);
            }
            catch (PaymentActionFailedException)
            {
                // These exceptions carry their own cashier-facing message, so after removal the
                // same exception is rethrown to the caller.
                this.DeletePaymentFromOrder(order, paymentItem, operationService);

                throw;
            }
            catch (Exception)
            {
                // Any other error is swallowed after the payment is removed, so adding never ends
                // with an unexpected exception from this method.
                viewManager.ShowErrorPopup("Ошибка, при чтении\\получении данных. Обратитесь в техническую поддержку.");
                this.DeletePaymentFromOrder(order, paymentItem, operationService);
            }
        }        

        /// <summary>
        /// Sends the order with the view manager, so messages from SendOrder and Calculate appear
        /// as popups. Every failure leaves this method as a PaymentActionFailedException.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                this.SendOrder(order, paymentItem, viewManager);
            }
            catch (PaymentActionFailedException pafe)
            {
                // Creates a new exception carrying only the message; the original stack trace is
                // not kept.
                throw new PaymentActionFailedException(pafe.Message);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is WebException || ex is AuthorizeException)
            {
                // The order number and id are logged separately from the exception, so the failing
                // order can be found in the log.
                PluginContext.Log.Error($"Error sending pay for order {order.Number} ({order.Id}).");
                PluginContext.Log.Error(ex, string.Empty);

                throw new PaymentActionFailedException("Ошибка авторизации в сервисе QUASANIX. Проверьте наличие интернета на точке или обратитесь в техническую поддержку.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error sending pay for order {order.Number} ({order.Id}).");
                PluginContext.Log.Error(ex, string.Empty);
                throw new PaymentActionFailedException("Ошибка оплаты заказа. Обратитесь в техническую поддержку или попробуйте еще раз.");
            }
        }

        /// <summary>
        /// Same flow as Pay but with no view manager, so SendOrder and Calculate post their
        /// messages through PluginContext.Operations.AddErrorMessage instead of popups.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {            
            try
            {
                this.SendOrder(order, paymentItem);
            }
            catch (PaymentActionFailedException pafe)
            {
                throw new PaymentActionFailedException(pafe.Message);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is WebException || ex is AuthorizeException)
            {
                PluginContext.Log.Error($"Error sending pay for order {order.Number} ({order.Id}).");
                PluginContext.Log.Error(ex, string.Empty);

                throw new PaymentActionFailedException("Ошибка авторизации в сервисе QUASANIX. Проверьте наличие интернета на точке или обратитесь в техническую поддержку.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error sending pay for order {order.Number} ({order.Id}).");
                PluginContext.Log.Error(ex, string.Empty);
                throw new PaymentActionFailedException("Ошибка оплаты заказа. Обратитесь в техническую поддержку или попробуйте еще раз.");
            }
        }

        /// <summary>
        /// Cancels the write-off with removeGuest false. The guest stays attached and their stored
        /// data is reset, so the payment type can be added and sent again.
        /// </summary>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // PaymentActionFailedException from the cancel is rethrown unchanged below.
                // Connectivity errors and any other errors are logged and replaced.
                this.CancelAquire(order.Id, false);
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is WebException || ex is AuthorizeException)
            {
                PluginContext.Log.Error($"Error return pay for order {order.Number} ({order.Id}).");
                PluginContext.Log.Error(ex, string.Empty);
                throw new PaymentActionFailedException("Ошибка авторизации в сервисе QUASANIX. Проверьте наличие интернета на точке или обратитесь в техническую поддержку.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error return pay for order {order.Number} ({order.Id}).");
                PluginContext.Log.Error(ex, string.Empty);

                throw new PaymentActionFailedException("Ошибка возврата. Обратитесь в техническую поддержку.");
            }
        }

        /// <summary>
        /// Refunds with removeGuest true, which deletes the order's stored guest data after a
        /// successful cancel instead of resetting it.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                this.CancelAquire(orderId, true);
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is WebException || ex is AuthorizeException)
            {
                PluginContext.Log.Error($"Error return pay for order {orderId}).");
                PluginContext.Log.Error(ex, string.Empty);
                throw new PaymentActionFailedException("Ошибка авторизации в сервисе QUASANIX. Проверьте наличие интернета на точке или обратитесь в техническую поддержку.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error return pay for order {orderId}).");
                PluginContext.Log.Error(ex, string.Empty);

                throw new PaymentActionFailedException("Ошибка возврата. Обратитесь в техническую поддержку.");
            }
        }

        /// <summary>
        /// Same as ReturnPayment without a view manager. CancelAquire shows no popups, so the
        /// behaviour is identical.
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            try
            {
                this.CancelAquire(orderId, true);
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is WebException || ex is AuthorizeException)
            {
                PluginContext.Log.Error($"Error return pay for order {orderId}).");
                PluginContext.Log.Error(ex, string.Empty);
                throw new PaymentActionFailedException("Ошибка авторизации в сервисе QUASANIX. Проверьте наличие интернета на точке или обратитесь в техническую поддержку.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error return pay for order {orderId}).");
                PluginContext.Log.Error(ex, string.Empty);

                throw new PaymentActionFailedException("Ошибка возврата. Обратитесь в техническую поддержку.");
            }
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // not supported
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // not supported
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // not supported
        }

        /// <summary>
        /// Always returns false and does not touch the payment item.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            // not supported
        }

        #region Private methods

        /// <summary>
        /// Uses a popup when a view manager is given; otherwise it queues a plugin error message,
        /// which is the only channel available from silent calls.
        /// </summary>
        private void ShowErrorMessage(string message, IViewManager vm = null)
        {
            if (vm != null)
            {
                vm.ShowErrorPopup(message);
                return;
            }

            PluginContext.Operations.AddErrorMessage(message, "Get.Front.CaldeLin");
        }

        /// <summary>
        /// Deletes the payment item from a freshly read order. On EntityModifiedException it waits
        /// and calls itself again. Starting from a counter of 0, that means up to five retries, six
        /// attempts in all, before it gives up and asks the cashier to remove the payment by hand.
        /// </summary>
        private void DeletePaymentFromOrder(IOrder order, IPaymentItem paymentItem, IOperationService operationService, IViewManager viewManager = null)
        {
            try
            {
                // Re-reads the order so the deletion targets its current state rather than the
                // instance passed by the caller.
                order = operationService.GetOrderById(order.Id);
                operationService.DeletePaymentItem(paymentItem, order, CaldeLinPlugin.Credentials);
                this._retryAttempts = 0;
            }
            catch (EntityModifiedException ex)
            {
                // The limit check comes before the increment, so giving up happens when the
                // counter already equals 5.
                if (this._retryAttempts >= 5)
                {
                    PluginContext.Log.Error(ex, string.Empty);
                    PluginContext.Log.Error($"Failed add payment to order #{order.Number}({order.Id}) after 5 attempts.");

                    this.ShowErrorMessage("Необходимо удалить тип оплаты, так как выполнены не все условия для списания бонусов.", viewManager);
                    this._retryAttempts = 0;
                    return;
                }

                this._retryAttempts++;
                PluginContext.Log.Error(ex.Message);

                // Blocks the calling thread for 2 seconds per retry, up to 10 seconds over five
                // retries.
                Thread.Sleep(2000);
                order = operationService.GetOrderById(order.Id);
                this.DeletePaymentFromOrder(order, paymentItem, operationService, viewManager);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sets the item's sum together with its allowed minimum and maximum, using the same
        /// re-read and retry pattern as DeletePaymentFromOrder. When it gives up, it always posts a
        /// plugin error message, whether or not a view manager was given.
        /// </summary>
        private void ChangePaymentSum(decimal sum, decimal minSum, decimal maxSum, IOrder order, IPaymentItem paymentItem, IOperationService operationService, IViewManager viewManager = null)
        {
            try
            {
                order = operationService.GetOrderById(order.Id);
                // sum must lie within minSum and maxSum as chosen by the caller, for example
                // writeOffBonuses within 0 and TotalBonuses.
                operationService.ChangePaymentItemSum(sum, minSum, maxSum, paymentItem, order, CaldeLinPlugin.Credentials);
                this._retryAttempts = 0;
            }
            catch (EntityModifiedException ex)
            {
                if (this._retryAttempts >= 5)
                {
                    PluginContext.Log.Error(ex, string.Empty);
                    PluginContext.Log.Error($"Failed add payment to order #{order.Number}({order.Id}) after 5 attempts.");

                    PluginContext.Operations.AddErrorMessage("Ошибка, при попытке добавить тип оплаты, попробуйте еще раз.", "Get.Front.CaldeLin");
                    this._retryAttempts = 0;
                    return;
                }

                this._retryAttempts++;
                PluginContext.Log.Error(ex.Message);

                Thread.Sleep(2000);
                order = operationService.GetOrderById(order.Id);
                this.ChangePaymentSum(sum, minSum, maxSum, order, paymentItem, operationService, viewManager);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Validates the payment at pay time, recomputes the maximum and posts the order. The local
        /// checks all run before the remote recalculation, so invalid input fails without a network
        /// call.
        /// </summary>
        private void SendOrder(IOrder order, IPaymentItem paymentItem, IViewManager viewManager = null)
        {
            try
            {
                // Refreshes the static CaldeLinPlugin.PaymentType before the order is sent.
                if (!PluginSettingsHelper.TryGetPayment(CaldeLinPlugin.PaymentProcessor, out CaldeLinPlugin.PaymentType))
                    throw new PaymentActionFailedException("Тип оплаты не настроен. Настройте тип оплаты и попробуйте еще раз.");

                // Проверим наличие гостя.
                if(!QuasanixClientHelper.TryGetQuasanixClientFromOrder(order, out var customData))
                    throw new PaymentActionFailedException($"Нельзя проводить оплату типом оплаты '{paymentItem.Type.Name}' без привязанного к заказу гостя.");

                if (paymentItem.IsPrepay)
                    throw new PaymentActionFailedException($"Нельзя проводить оплату типом оплаты '{paymentItem.Type.Name}' как предоплату.");

                // Bonuses are whole units: 150 passes, while 150.5 rounds to 150, differs from the
                // sum and is rejected.
                if (Math.Round(paymentItem.Sum, 0) != paymentItem.Sum)
                    throw new PaymentActionFailedException("Количество списываемых бонусов должно быть целым. Исправьте списываемое количество бонусов и попробуйте еще раз.");

                // A closed order may only be sent again with exactly the stored amount. The cast
                // cannot truncate here, because non-integer sums were rejected above.
                if (customData.OrderClosed && customData.WriteOffBonuses != (int)paymentItem.Sum)
                    throw new PaymentActionFailedException(
                        "Запрос на закрытие заказа уже был отправлен ранее. Списанная компенсация не совпадает с текущей.");

                // The maximum is recomputed at pay time rather than taken from OnPaymentAdded,
                // because the order total may have changed since then.
                customData.TotalBonuses = this.Calculate(customData, order, viewManager);

                if (customData.TotalBonuses == 0)
                    throw new PaymentActionFailedException(
                        "Максимальная сумма бонусов для данного гостя равна нулю.");

                // The entered sum must not exceed the fresh maximum: with 100 available and 120
                // entered, payment fails and the message shows both values.
                if (customData.TotalBonuses < paymentItem.Sum)
                    throw new PaymentActionFailedException(
                        $"Максимальная сумма бонусов для данного гостя меньше указанной. Доступно: {customData.TotalBonuses}, указано: {paymentItem.Sum}");

                // A false result only shows a message and throws nothing, so the payment still
                // completes from the API's point of view.
                if (CaldeLinHelper.TrySendOrder(order, customData, paymentItem))
                {
                    PluginContext.Operations.AddNotificationMessage($"Списание бонусов по заказу №{customData.OrderNumber} прошло успешно.", "Get.Front.CaldeLin");
                    PluginContext.Log.Info($"Payment with bonuses for order #{customData.OrderNumber}({customData.OrderId}) was successful.");
                }                    
                else
                {
                    this.ShowErrorMessage("Ошибка оплаты. Повторная отправка заказа в сервис QUASANIX будет предпринята при перезапуске iikoFront. Также вы можете попробовать отправить данные вручную. Либо обратитесь в техническую поддержку.", viewManager);
                }                    
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Asks CaldeLinHelper for the redeemable bonuses for the order's ResultSum and returns
        /// TotalRedeemBonuses. Network and authorization errors pass through unchanged for the
        /// caller's own handling, while a null reply or any other error becomes
        /// PaymentActionFailedException.
        /// </summary>
        private int Calculate(CustomData customData, IOrder order, IViewManager vm = null)
        {
            var result = 0;

            try
            {
                var resultBonuses = CaldeLinHelper.Calculate(customData, order.ResultSum);

                // A null reply is raised as CalculateException only so the catch below can log it
                // in English before converting it.
                if (resultBonuses == null)
                    throw new CalculateException("Не удалось пересчитать количество доступных к списанию бонусов. Попробуйте еще раз или обратитесь в техническую поддержку.");

                result = resultBonuses.TotalRedeemBonuses;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is WebException || ex is AuthorizeException)
            {
                throw;
            }
            catch (CalculateException)
            {
                PluginContext.Log.Error($"It was not possible to recalculate the number of bonuses available for write-off for order {order.Number}({order.Id}). Try again or contact technical support.");
                throw new PaymentActionFailedException("Не удалось пересчитать количество доступных к списанию бонусов. Попробуйте еще раз или обратитесь в техническую поддержку.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
                // Unexpected errors are also shown to the cashier, as a popup or a queued message
                // depending on vm, before the generic exception is thrown.
                this.ShowErrorMessage($"Ошибка пересчета доступных бонусов в заказе {order.Number}. Попробуйте еще раз или обратитесь в техническую поддержку.", vm);
                throw new PaymentActionFailedException("Не удалось пересчитать количество доступных к списанию бонусов. Попробуйте еще раз или обратитесь в техническую поддержку.");
            }

            return result;
        }

        /// <summary>
        /// Cancels a remote write-off only when the id is a non-empty Guid, stored guest data
        /// exists, the order is marked closed and this terminal last changed the order. Otherwise
        /// it returns silently, so removing a payment that was never sent succeeds without a remote
        /// call.
        /// </summary>
        private void CancelAquire(Guid? orderId, bool removeGuest)
        {
            try
            {
                // A null id becomes the empty string, which fails TryParse below. A present id is
                // formatted and parsed back into a Guid.
                var orderGuid = orderId.HasValue ? orderId.ToString() : string.Empty;

                if (!Guid.TryParse(orderGuid, out var orderGuidId) || orderGuidId == Guid.Empty)
                    return;

                if (!CustomDataHandler.TryGet(orderGuidId, out var customData) || customData == null)
                    return;

                if (!customData.OrderClosed)
                    return;

                var order = PluginContext.Operations.GetOrderById(orderGuidId);

                // Если заказ создан на другом хосте - выходим.
                if (PluginContext.Operations.GetHostTerminal().Id != order.LastChangedTerminalId)
                    return;

                // A false result from the remote cancel is logged and stops here, before any
                // stored guest data is changed.
                if (!CaldeLinHelper.CancelAquier(customData))
                {
                    PluginContext.Log.Error($"Return payment result is null.");
                    throw new PaymentActionFailedException("Ошибка возврата. Обратитесь в техническую поддержку.");
                }

                if (!removeGuest)
                {
                    // The record copy clears the sent and closed flags and both amounts and
                    // assigns a new TransactionId, leaving the guest attached to the order.
                    customData = customData with { OrderSended = false, OrderClosed = false, TotalBonuses = 0, TransactionId = Guid.NewGuid(), WriteOffBonuses = 0 };
                    CustomDataHandler.AddOrUpdate(customData);
                    PluginContext.Operations.AddNotificationMessage("Возврат бонусов прошел успешно.", "Get.Front.CaldeLin");
                    PluginContext.Log.Info($"Success refund by order '{orderId}'.");
                }
                else
                {
                    // Refunds drop the stored guest data entirely, so a later payment on this
                    // order will not find a guest.
                    CustomDataHandler.Remove(orderGuidId);
                    PluginContext.Operations.AddNotificationMessage("Возврат бонусов прошел успешно. Гость отвязан от заказа.", "Get.Front.CaldeLin");
                    PluginContext.Log.Info($"Success refund by order. Guest removed from order '{orderId}'.");
                }
            }
            catch (AggregateException ex)
            {
                // Logs the exception and replaces it with a generic return error for the cashier.
                PluginContext.Log.Error(ex, string.Empty);
                throw new PaymentActionFailedException("Ошибка возврата. Обратитесь в техническую поддержку.");
            }
            catch (Exception ex) when (ex is AuthorizeException)
            {
                // AuthorizeException is rethrown unchanged. Exceptions matching no catch,
                // including PaymentActionFailedException and network errors, also reach the caller
                // unchanged and are handled by its filters.
                throw;
            }
        }

        #endregion
    }
}
