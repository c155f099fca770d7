// Stand-in for the iikoFront till: an in-memory front that hosts the plug-in, with its view manager and log speaking through one writer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using System.Text.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace IikoFront
{
    public class Front : IOperationService, INotificationService, IIntegrationService, IViewManager, ILog
    {
        private readonly string _dataFolder;
        private readonly TextReader _input;
        private readonly TextWriter _output;
        private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> _navigatingToPaymentScreen = new();
        private readonly Subject<(IOrder, Guid[], IUser)> _orderSplitted = new();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new();
        private bool _shutdownRequested;

        public Front(string dataFolder, TextReader input, TextWriter output)
        {
            _dataFolder = Path.GetFullPath(dataFolder);
            _input = input;
            _output = output;
            var data = JsonSerializer.Deserialize<FrontData>(File.ReadAllText(Path.Combine(_dataFolder, "front.json")));
            Users = data.Users;
            PaymentTypes = data.PaymentTypes;
            // Custom data outlives the till, as iikoFront keeps it in its database.
            if (File.Exists(CustomDataPath))
                CustomData = new ConcurrentDictionary<string, string>(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(CustomDataPath)));
        }

        public List<User> Users { get; }
        public List<PaymentType> PaymentTypes { get; }
        public List<Order> Orders { get; } = new List<Order>();
        public List<Client> Clients { get; } = new List<Client>();
        public ConcurrentDictionary<string, string> CustomData { get; } = new ConcurrentDictionary<string, string>();
        public Terminal Terminal { get; } = new Terminal();
        public List<IPaymentProcessor> PaymentSystems { get; } = new List<IPaymentProcessor>();
        public List<(string Caption, Action<(IOrder, IOperationService, IViewManager)> Press)> OrderButtons { get; } = new();
        public List<(string Caption, Action<IViewManager> Press)> MenuButtons { get; } = new();
        public List<string> Lines { get; } = new List<string>();
        public IFrontPlugin Plugin { get; private set; }
        public Order Current { get; private set; }

        private User Cashier => Users.FirstOrDefault();

        private string CustomDataPath => Path.Combine(_dataFolder, "customdata.json");

        public void Print(string line)
        {
            lock (Lines)
            {
                Lines.Add(line);
                _output.WriteLine(line);
                _output.Flush();
            }
        }

        // Sets the plug-in context and constructs the plug-in as iikoFront does once its licence is granted.
        public void Start() => Do(() =>
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
            PluginContext.Shutdown = reason =>
            {
                _shutdownRequested = true;
                Print($"[front] the plug-in asks to be shut down {reason}");
            };

            var type = Assembly.Load("Get.Front.CaldeLin").GetTypes().First(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            Print($"[front] loading plug-in {type.FullName}");
            Plugin = (IFrontPlugin)Activator.CreateInstance(type);
            if (_shutdownRequested)
                Quit();
            else
                Print("[front] plug-in started");
        });

        public bool Execute(string line)
        {
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var arg = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            switch (parts.FirstOrDefault()?.ToLowerInvariant())
            {
                case null: break;
                case "order": Do(() => Order(decimal.Parse(arg, CultureInfo.InvariantCulture))); break;
                case "button": Button(arg); break;
                case "menu": Menu(arg); break;
                case "payscreen": PayScreen(); break;
                case "pay": Do(() => Pay(decimal.Parse(arg, CultureInfo.InvariantCulture))); break;
                case "unpay": Unpay(); break;
                case "close": Close(); break;
                case "return": Return(); break;
                case "delete": Delete(); break;
                case "split": Do(() => Split(int.Parse(arg))); break;
                case "quit": Quit(); return false;
                default: Print($"[error] unknown command '{parts[0]}' (order, button, menu, payscreen, pay, unpay, close, return, delete, split, quit)"); break;
            }

            return true;
        }

        public Order Order(decimal sum)
        {
            Current = NewOrder(sum);
            Print($"[front] order #{Current.Number} ({Current.Id}), sum {Current.ResultSum}, is the current order");
            return Current;
        }

        public void Button(string caption) => Do(() =>
        {
            var order = CurrentOrder();
            var button = OrderButtons.FirstOrDefault(b => b.Caption == caption);
            if (button.Press == null)
                throw new InvalidOperationException($"No button '{caption}' on the order edit screen; there are: {string.Join(", ", OrderButtons.Select(b => b.Caption))}");
            Print($"[front] button '{caption}' pressed on order #{order.Number}");
            button.Press((order, this, this));
        });

        public void Menu(string caption) => Do(() =>
        {
            var button = MenuButtons.FirstOrDefault(b => b.Caption == caption);
            if (button.Press == null)
                throw new InvalidOperationException($"No button '{caption}' in the plugins menu; there are: {string.Join(", ", MenuButtons.Select(b => b.Caption))}");
            Print($"[front] plugins menu '{caption}' pressed");
            button.Press(this);
        });

        public void PayScreen() => Do(() =>
        {
            var order = CurrentOrder();
            try
            {
                _navigatingToPaymentScreen.OnNext((order, null, this, this, null));
            }
            catch (Exception ex)
            {
                Print($"[front] move to the payment screen cancelled: {ex.GetType().Name}: {ex.Message}");
                return;
            }

            Print($"[front] payment screen of order #{order.Number}");
        });

        public void Pay(decimal sum) => Do(() =>
        {
            var order = CurrentOrder();
            var processor = PaymentSystems.FirstOrDefault() ?? throw new InvalidOperationException("No payment system is registered.");
            var type = PaymentTypes.FirstOrDefault(t => t.PaymentSystemKey == processor.PaymentSystemKey && t.IsEnabled)
                ?? throw new InvalidOperationException($"No payment type of the payment system '{processor.PaymentSystemKey}'.");
            var item = new PaymentItem { Type = type, Sum = sum, MaxSum = sum };
            order.PaymentItems.Add(item);
            order.LastChangedTerminalId = Terminal.Id;
            Print($"[front] payment '{type.Name}' {sum} added to order #{order.Number}");
            try
            {
                processor.OnPaymentAdded(order, item, Cashier, this, null, this, null);
            }
            finally
            {
                PrintPayments(order);
            }
        });

        public void Unpay() => Do(() =>
        {
            var order = CurrentOrder();
            var item = PluginPayment(order);
            Processor(item).OnPaymentDeleting(order, item, Cashier, this, null, this, null);
            order.PaymentItems.Remove(item);
            order.LastChangedTerminalId = Terminal.Id;
            // A closed order is reopened to change its payments.
            order.Status = OrderStatus.New;
            Print($"[front] payment '{item.Type.Name}' deleted from order #{order.Number}");
        });

        public void Close() => Do(() =>
        {
            var order = CurrentOrder();
            if (order.Status != OrderStatus.New)
                throw new InvalidOperationException($"Order #{order.Number} is {order.Status}.");
            order.LastChangedTerminalId = Terminal.Id;
            foreach (var item in order.PaymentItems.Where(IsPluginPayment).ToList())
            {
                item.TransactionId = Guid.NewGuid();
                Processor(item).Pay(item.Sum, order, item, item.TransactionId, null, Cashier, this, null, this, null);
            }

            order.Status = OrderStatus.Closed;
            Print($"[front] order #{order.Number} closed");
            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
        });

        public void Return() => Do(() =>
        {
            var order = CurrentOrder();
            if (order.Status != OrderStatus.Closed)
                throw new InvalidOperationException($"Order #{order.Number} is {order.Status}, not Closed.");
            var item = PluginPayment(order);
            order.LastChangedTerminalId = Terminal.Id;
            Processor(item).ReturnPayment(item.Sum, order.Id, item.Type.Id, item.TransactionId, null, Cashier, null, this, null);
            order.PaymentItems.Remove(item);
            Print($"[front] payment '{item.Type.Name}' {item.Sum} of order #{order.Number} returned");
        });

        public void Delete() => Do(() =>
        {
            var order = CurrentOrder();
            if (order.Status == OrderStatus.Deleted)
                throw new InvalidOperationException($"Order #{order.Number} is already deleted.");
            order.Status = OrderStatus.Deleted;
            order.LastChangedTerminalId = Terminal.Id;
            Print($"[front] order #{order.Number} deleted");
            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
        });

        // Splits the current order by cash registers into n new orders sharing its sum; the first of them becomes current.
        public void Split(int n) => Do(() =>
        {
            var source = CurrentOrder();
            if (n < 2)
                throw new ArgumentException("An order is split into at least 2 orders.");
            var part = Math.Round(source.ResultSum / n, 2);
            var parts = Enumerable.Range(0, n).Select(i => NewOrder(i < n - 1 ? part : source.ResultSum - part * (n - 1))).ToList();
            source.LastChangedTerminalId = Terminal.Id;
            foreach (var order in parts)
                Print($"[front] order #{order.Number} ({order.Id}), sum {order.ResultSum}, split from order #{source.Number}");
            Current = parts[0];
            _orderSplitted.OnNext((source, parts.Select(o => o.Id).ToArray(), Cashier));
            Print($"[front] order #{Current.Number} is the current order");
        });

        public void Quit() => Do(() =>
        {
            Plugin?.Dispose();
            Plugin = null;
            Print("[front] plug-in disposed");
        });

        private void Do(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;
                Print($"[error] {ex.GetType().Name}: {ex.Message}");
            }
        }

        private Order NewOrder(decimal sum)
        {
            lock (Orders)
            {
                var order = new Order { Number = Orders.Count + 1, ResultSum = sum, LastChangedTerminalId = Terminal.Id };
                Orders.Add(order);
                return order;
            }
        }

        private Order CurrentOrder() => Current ?? throw new InvalidOperationException("No current order: start one with `order <sum>`.");

        private Order Find(IOrder order) => (Order)GetOrderById(order.Id);

        private Order Edit(IOrder order)
        {
            var target = Find(order);
            if (target.InUseElsewhere > 0)
            {
                target.InUseElsewhere--;
                throw new EntityAlreadyInUseException($"Order #{target.Number} is open on another terminal.");
            }

            return target;
        }

        private bool IsPluginPayment(PaymentItem item) => PaymentSystems.Any(p => p.PaymentSystemKey == item.Type.PaymentSystemKey);

        private PaymentItem PluginPayment(Order order) => order.PaymentItems.LastOrDefault(IsPluginPayment)
            ?? throw new InvalidOperationException($"Order #{order.Number} has no payment of the plug-in.");

        private IPaymentProcessor Processor(PaymentItem item) => PaymentSystems.First(p => p.PaymentSystemKey == item.Type.PaymentSystemKey);

        private void PrintPayments(Order order) =>
            Print($"[front] payments of order #{order.Number}: " + (order.PaymentItems.Any()
                ? string.Join(", ", order.PaymentItems.Select(p => $"'{p.Type.Name}' {p.Sum} ({p.MinSum}..{p.MaxSum})"))
                : "none"));

        private static void CheckCredentials(ICredentials credentials)
        {
            if (credentials == null)
                throw new PermissionDeniedException("No credentials.");
        }

        private void SaveCustomData()
        {
            lock (CustomData)
                File.WriteAllText(CustomDataPath, JsonSerializer.Serialize(new SortedDictionary<string, string>(CustomData)));
        }

        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService os, IViewManager viewManager, INavigatingToPaymentScreenOperationContext operationContext)> INotificationService.NavigatingToPaymentScreen => _navigatingToPaymentScreen;

        IObservable<(IOrder sourceOrder, Guid[] newOrderIds, IUser user)> INotificationService.OrderSplittedByCashRegisters => _orderSplitted;

        IObservable<EntityChangedEventArgs<IOrder>> INotificationService.OrderChanged => _orderChanged;

        string IIntegrationService.GetConfigsDirectoryPath() => Path.Combine(_dataFolder, "configs");

        void ILog.Info(string message) => Print($"[log info] {message}");

        void ILog.Warn(string message) => Print($"[log warn] {message}");

        void ILog.Error(string message) => Print($"[log error] {message}");

        void ILog.Error(string message, Exception exception) => Print($"[log error] {message} {exception?.Message}");

        void IViewManager.ShowErrorPopup(string message) => Print($"[popup error] {message}");

        InputDialogResult IViewManager.ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings)
        {
            Print($"[dialog card] {title}: {message} (card text, empty line cancels)");
            var answer = _input.ReadLine();
            return string.IsNullOrEmpty(answer) ? null : new CardInputDialogResult(answer);
        }

        /// <summary>
        /// The dialog type is ignored here, and the answer is always parsed as a whole number, with
        /// anything else counting as a cancel (null). iikoFront shows the kind of input that the
        /// type asks for.
        /// </summary>
        InputDialogResult IViewManager.ShowInputDialog(string title, InputDialogTypes type, int? initialValue)
        {
            Print($"[dialog number] {title} ({initialValue}; empty line cancels)");
            var answer = _input.ReadLine();
            return int.TryParse(answer, out var number) ? new NumberInputDialogResult(number) : null;
        }

        IDisposable IOperationService.RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            PaymentSystems.Add(paymentProcessor);
            Print($"[front] payment system '{paymentProcessor.PaymentSystemName}' registered");
            return Disposable.Create(() => PaymentSystems.Remove(paymentProcessor));
        }

        IDisposable IOperationService.AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)
        {
            var button = (caption, callback);
            OrderButtons.Add(button);
            Print($"[front] button '{caption}' added to the order edit screen");
            return Disposable.Create(() => OrderButtons.Remove(button));
        }

        IDisposable IOperationService.AddButtonToPluginsMenu(string caption, Action<IViewManager> callback)
        {
            var button = (caption, callback);
            MenuButtons.Add(button);
            Print($"[front] button '{caption}' added to the plugins menu");
            return Disposable.Create(() => MenuButtons.Remove(button));
        }

        void IOperationService.AddErrorMessage(string message, string sender, TimeSpan? displayTime) => Print($"[message error] {message}");

        void IOperationService.AddWarningMessage(string message, string sender, TimeSpan? displayTime) => Print($"[message warning] {message}");

        void IOperationService.AddNotificationMessage(string message, string sender, TimeSpan? displayTime) => Print($"[message notification] {message}");

        // An unknown pin authenticates to null.
        ICredentials IOperationService.AuthenticateByPin(string pin) => Users.FirstOrDefault(u => u.Pin == pin);

        ITerminal IOperationService.GetHostTerminal() => Terminal;

        IEnumerable<IPaymentType> IOperationService.GetActivePaymentTypes(string paymentSystemKey) =>
            PaymentTypes.Where(t => t.PaymentSystemKey == paymentSystemKey).ToList();

        public IOrder GetOrderById(Guid orderId)
        {
            lock (Orders)
                return Orders.FirstOrDefault(o => o.Id == orderId) ?? throw new KeyNotFoundException($"Order '{orderId}' not found.");
        }

        IEnumerable<IOrder> IOperationService.GetOrders(bool includeDeleted, bool includeClosed)
        {
            lock (Orders)
                return Orders.Where(o => o.Status == OrderStatus.New
                                         || (includeDeleted && o.Status == OrderStatus.Deleted)
                                         || (includeClosed && o.Status == OrderStatus.Closed)).ToList();
        }

        bool IOperationService.AddClientToOrder(IOrder order, IClient client, ICredentials credentials)
        {
            CheckCredentials(credentials);
            var target = Edit(order);
            if (!target.Customers.Contains(client.Id))
                target.Customers.Add(client.Id);
            target.LastChangedTerminalId = Terminal.Id;
            Print($"[front] client '{client.Name}' added to order #{target.Number}");
            return true;
        }

        void IOperationService.RemoveOrderClient(IOrder order, IClient client, ICredentials credentials)
        {
            CheckCredentials(credentials);
            var target = Edit(order);
            target.Customers.Remove(client.Id);
            target.LastChangedTerminalId = Terminal.Id;
            Print($"[front] client '{client.Name}' removed from order #{target.Number}");
        }

        void IOperationService.ChangeEstimatedOrderGuestsCount(int count, IOrder order, ICredentials credentials)
        {
            CheckCredentials(credentials);
            var target = Edit(order);
            target.EstimatedGuestsCount = count;
            target.LastChangedTerminalId = Terminal.Id;
        }

        void IOperationService.DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            CheckCredentials(credentials);
            var target = Find(order);
            target.PaymentItems.Remove((PaymentItem)paymentItem);
            target.LastChangedTerminalId = Terminal.Id;
        }

        void IOperationService.ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            CheckCredentials(credentials);
            var item = (PaymentItem)paymentItem;
            item.Sum = sum;
            item.MinSum = minSum;
            item.MaxSum = maxSum;
            Find(order).LastChangedTerminalId = Terminal.Id;
        }

        IClient IOperationService.GetClientById(Guid clientId) => Clients.FirstOrDefault(c => c.Id == clientId);

        /// <summary>
        /// The search type and the client fields are ignored here: a client matches when its name,
        /// card number or any phone contains the text. iikoFront searches as the given type and
        /// fields direct.
        /// </summary>
        IEnumerable<IClient> IOperationService.SearchClients(string text, ICredentials credentials, SearchType searchType, ClientFields fields) =>
            Clients.Where(c => c.Name.Contains(text) || (c.CardNumber?.Contains(text) ?? false) || c.PhoneList.Any(p => p.Value.Contains(text))).ToList();

        IClient IOperationService.CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials)
        {
            CheckCredentials(credentials);
            var client = new Client { Id = id, Name = name, CardNumber = cardNumber };
            client.PhoneList.AddRange(phones.Select(p => new Phone { Value = p.PhoneValue, IsMain = p.IsMain }));
            Clients.Add(client);
            Print($"[front] client '{name}' created");
            return client;
        }

        string IOperationService.TryGetCustomData(string key) => CustomData.TryGetValue(key, out var value) ? value : null;

        void IOperationService.AddOrUpdateCustomData(string key, string value)
        {
            CustomData[key] = value;
            SaveCustomData();
        }

        bool IOperationService.TryRemoveCustomData(string key)
        {
            var removed = CustomData.TryRemove(key, out _);
            SaveCustomData();
            return removed;
        }

        IReadOnlyDictionary<string, string> IOperationService.GetAllCustomData() => new Dictionary<string, string>(CustomData);
    }
}
