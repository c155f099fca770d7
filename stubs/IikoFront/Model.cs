// Stand-in for the iikoFront till: the entities of its in-memory front.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace IikoFront
{
    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public decimal ResultSum { get; set; }
        public OrderStatus Status { get; set; }
        public List<Guid> Customers { get; } = new List<Guid>();
        public List<PaymentItem> PaymentItems { get; } = new List<PaymentItem>();
        public Guid? GroupOrderId { get; set; }
        public Guid LastChangedTerminalId { get; set; }
        public int EstimatedGuestsCount { get; set; }
        // How many of the next changes to the order fail, as while it is open on another terminal.
        public int InUseElsewhere { get; set; }

        IReadOnlyList<Guid> IOrder.CustomerIds => Customers.ToArray();
        IReadOnlyList<IPaymentItem> IOrder.Payments => PaymentItems.ToArray();
    }

    public class PaymentItem : IPaymentItem
    {
        public PaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public decimal MinSum { get; set; }
        public decimal MaxSum { get; set; }
        public bool IsPrepay { get; set; }
        public Guid TransactionId { get; set; }

        IPaymentType IPaymentItem.Type => Type;
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string PaymentSystemKey { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsHidden { get; set; }
        public bool IsCombinable { get; set; }
        public bool FiscalizeAsDiscount { get; set; }
    }

    public class Client : IClient
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string CardNumber { get; set; }
        public List<Phone> PhoneList { get; } = new List<Phone>();

        IReadOnlyList<IPhone> IClient.Phones => PhoneList;
    }

    public class Phone : IPhone
    {
        public string Value { get; set; }
        public bool IsMain { get; set; }
    }

    public class User : IUser, ICredentials
    {
        public string Name { get; set; }
        public string Pin { get; set; }
    }

    public class Terminal : ITerminal
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    public class FrontData
    {
        public List<User> Users { get; set; } = new List<User>();
        public List<PaymentType> PaymentTypes { get; set; } = new List<PaymentType>();
    }
}
