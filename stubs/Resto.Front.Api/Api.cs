// Stand-in for the iikoFront plug-in SDK (Resto.Front.Api): only the members the plug-in calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }
        public static Action<string> Shutdown { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetConfigsDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService os, IViewManager viewManager, INavigatingToPaymentScreenOperationContext operationContext)> NavigatingToPaymentScreen { get; }
        IObservable<(IOrder sourceOrder, Guid[] newOrderIds, IUser user)> OrderSplittedByCashRegisters { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }

    public interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
        IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback);

        void AddErrorMessage(string message, string sender, TimeSpan? displayTime = null);
        void AddWarningMessage(string message, string sender, TimeSpan? displayTime = null);
        void AddNotificationMessage(string message, string sender, TimeSpan? displayTime = null);

        ICredentials AuthenticateByPin(string pin);
        ITerminal GetHostTerminal();
        IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);

        IOrder GetOrderById(Guid orderId);
        IEnumerable<IOrder> GetOrders(bool includeDeleted, bool includeClosed);
        bool AddClientToOrder(IOrder order, IClient client, ICredentials credentials);
        void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials);
        void ChangeEstimatedOrderGuestsCount(int count, IOrder order, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);

        IClient GetClientById(Guid clientId);
        IEnumerable<IClient> SearchClients(string text, ICredentials credentials, SearchType searchType, ClientFields fields);
        IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials);

        string TryGetCustomData(string key);
        void AddOrUpdateCustomData(string key, string value);
        bool TryRemoveCustomData(string key);
        IReadOnlyDictionary<string, string> GetAllCustomData();
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        /// <summary>
        /// The module id is not stored, unlike the SDK attribute, which carries it for licensing.
        /// </summary>
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Closed,
        Deleted
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        decimal ResultSum { get; }
        OrderStatus Status { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        Guid? GroupOrderId { get; }
        Guid LastChangedTerminalId { get; }
        int EstimatedGuestsCount { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsEnabled { get; }
        bool IsHidden { get; }
        bool IsCombinable { get; }
        bool FiscalizeAsDiscount { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        bool IsPrepay { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
    }

    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IClient
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<IPhone> Phones { get; }
    }

    public interface IPhone
    {
        string Value { get; }
    }

    public class PhoneDto
    {
        public string PhoneValue { get; set; }
        public bool IsMain { get; set; }
    }
}

namespace Resto.Front.Api.Data.Search
{
    public enum SearchType
    {
        Contains
    }

    [Flags]
    public enum ClientFields
    {
        All = ~0
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum InputDialogTypes
    {
        Number
    }

    public class ExtendedInputDialogSettings
    {
        public bool EnableCardSlider { get; set; }
        public string TabTitleBarcode { get; set; }
    }

    public abstract class InputDialogResult
    {
    }

    public class CardInputDialogResult : InputDialogResult
    {
        public CardInputDialogResult(string track2)
        {
            Track2 = track2;
        }

        public string Track2 { get; }
    }

    public class NumberInputDialogResult : InputDialogResult
    {
        public NumberInputDialogResult(int number)
        {
            Number = number;
        }

        public int Number { get; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowErrorPopup(string message);
        InputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings);
        InputDialogResult ShowInputDialog(string title, InputDialogTypes type, int? initialValue = null);
    }

    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}

namespace Resto.Front.Api.Extensions
{
    public interface IPaymentDataContext
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message)
        {
        }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message)
        {
        }
    }

    public class PermissionDeniedException : Exception
    {
        public PermissionDeniedException(string message) : base(message)
        {
        }
    }
}
