/*
 * End-to-end tests for the CaldeLin plug-in, driven through a shared till fixture that hosts the
 * front, a fake QUASANIX server and the plug-in's config file. Each test scripts the front with
 * `F.Order`, `F.Button`, `F.Pay` and `F.Close`. Input dialogs consume the strings queued in
 * `_till.Answers`, in order. Effects are checked in three places: the JSON record the plug-in
 * keeps per order in the front's custom data, guest balances on the fake server, and the log lines
 * the front collects. Log checks take a mark, the current line count, before acting and then
 * search only the lines after it. Config tests write the file and wait for the plug-in's log
 * reaction. Any test that changes shared state puts it back in a `finally` block, because later
 * tests use the same fixture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using Get.Front.CaldeLin.Api;
using IikoFront;
using Resto.Front.Api.Data.Orders;
using Xunit;
using HttpStatusCode = System.Net.HttpStatusCode;

namespace Enterprise.Tests
{
    public class CaldeLinTests : IClassFixture<TillFixture>
    {
        /// <summary>
        /// Guest user ids that `Card` wraps into scanned-card JSON. The tests expect the fake
        /// server to give C a zero bonus limit and A enough balance to cover a 300 order.
        /// </summary>
        private const string A = "223ba7a5-e380-40bb-a81c-ec186f8d9bcf";
        private const string B = "eb800a77-6d4e-4444-8ce1-2dd5b56f1044";
        private const string C = "564b19eb-c43a-471a-b2ef-cc056158f79a";
        private const string AddGuest = "CaldeLin: Добавить гостя";
        private const string ShowBalance = "CaldeLin: Баланс гостя";
        private const string Detach = "CaldeLin: Отвязать гостя";
        private const string SendUnsent = "CaldeLin: Отправить неотправленные заказы";
        private readonly TillFixture _till;

        /// <summary>
        /// The fixture is shared by every test in the class, so answers left queued by an earlier
        /// test are dropped here. Otherwise the next dialog would consume them.
        /// </summary>
        public CaldeLinTests(TillFixture till)
        {
            _till = till;
            _till.Answers.Clear();
        }

        private Front F => _till.Front;

        /// <summary>
        /// Builds the card payload the Add-guest dialog receives: `{"userId":"&lt;id&gt;"}`, with
        /// the braces doubled to escape them in the interpolated string.
        /// </summary>
        private static string Card(string userId) => $"{{\"userId\":\"{userId}\"}}";

        /// <summary>
        /// Creates an order, queues the card answer and presses Add-guest. The plug-in reads the
        /// queued card when it asks for the guest. Unknown ids leave the order without a guest
        /// rather than throwing.
        /// </summary>
        private Order Attach(decimal sum, string userId)
        {
            var order = F.Order(sum);
            _till.Answers.Add(Card(userId));
            F.Button(AddGuest);
            return order;
        }

        /// <summary>
        /// Attaches guest A, queues the bonus amount for the payment dialog, pays that many bonuses
        /// with the plug-in payment and closes the order. Most write-off and cancel tests start
        /// from this state.
        /// </summary>
        private Order PaidAndClosed(decimal sum, int bonuses)
        {
            var order = Attach(sum, A);
            _till.Answers.Add(bonuses.ToString());
            F.Pay(bonuses);
            F.Close();
            return order;
        }

        /// <summary>
        /// Returns null when the plug-in has no record for the order. Several tests use that null
        /// as proof that the plug-in deleted its record.
        /// </summary>
        private JsonNode Record(Order order) =>
            F.CustomData.TryGetValue("CaldeLinCustomData_" + order.Id, out var json) ? JsonNode.Parse(json) : null;

        private string Guest(Order order) => (string)Record(order)?["quasanixClient"]?["userId"];

        /// <summary>
        /// A mark is the number of log lines so far. `Since` and `Said` look only at lines added
        /// after it, so earlier tests' output cannot satisfy an assertion.
        /// </summary>
        private int Mark() => F.Lines.Count;

        private List<string> Since(int mark)
        {
            // The lines after the mark are copied to a new list under a lock on the log list, so
            // the search runs on a snapshot.
            lock (F.Lines)
                return F.Lines.Skip(mark).ToList();
        }

        private bool Said(int mark, string text) => Since(mark).Any(l => l.Contains(text));

        /// <summary>
        /// Polls every 50 ms for up to 10 seconds. It is used where the plug-in reacts on its own
        /// thread, such as after a config-file change. On timeout the failure message includes
        /// every line since the mark.
        /// </summary>
        private void WaitFor(int mark, string text)
        {
            for (var until = DateTime.UtcNow.AddSeconds(10); !Said(mark, text); Thread.Sleep(50))
                if (DateTime.UtcNow > until)
                    Assert.Fail($"No '{text}' in:\n{string.Join("\n", Since(mark))}");
        }

        /// <summary>
        /// The mark is taken before `Quit`, so both shutdown and startup output fall after it.
        /// </summary>
        private int Restart()
        {
            var mark = Mark();
            F.Quit();
            F.Start();
            return mark;
        }

        /// <summary>
        /// Always starts from the fixture's original config text, so changes from one call never
        /// carry into the next. The mark is taken before the write, so the plug-in's reaction to
        /// the changed file is captured. The plug-in is not restarted here.
        /// </summary>
        private int Configure(params (string Key, JsonNode Value)[] changes)
        {
            var config = JsonNode.Parse(_till.Original);
            foreach (var (key, value) in changes)
                config[key] = value;
            var mark = Mark();
            File.WriteAllText(_till.ConfigPath, config.ToJsonString());
            return mark;
        }

        /// <summary>
        /// Writes the original config back. Callers wait for the plug-in to sign in again, for
        /// example by waiting for "Saved token", before going on.
        /// </summary>
        private int Restore()
        {
            var mark = Mark();
            File.WriteAllText(_till.ConfigPath, _till.Original);
            return mark;
        }

        [Fact]
        public void StartRegistersAllSignsInAndKeepsRunningAfterFailedSignIn()
        {
            // One payment system, the three order buttons in this order, and one menu button are
            // expected after a normal start.
            var mark = Restart();
            Assert.Single(F.PaymentSystems);
            Assert.Equal(new[] { AddGuest, ShowBalance, Detach }, F.OrderButtons.Select(b => b.Caption));
            Assert.Equal(SendUnsent, F.MenuButtons.Single().Caption);
            Assert.True(Said(mark, "Saved token"));
            Assert.True(Said(mark, $"Loyalty WebServer started successfully, listener port: {_till.WaiterPort}"));
            Assert.True(Said(mark, "[message notification] CaldeLin - плагин успешно запущен"));

            // A wrong client secret makes the next sign-in fail. The test first waits for the
            // plug-in to log its reaction to the settings change, then restarts to check that a
            // failed sign-in at start still lets the plug-in finish starting and register
            // everything.
            mark = Configure(("ClientSecret", "wrong"));
            try
            {
                WaitFor(mark, "после обновления настроек конфигурации");
                mark = Restart();
                Assert.True(Said(mark, "[message error] Ошибка авторизации в сервисе QUASANIX. Проверьте наличие интернета"));
                Assert.True(Said(mark, "[front] plug-in started"));
                Assert.Single(F.PaymentSystems);
                Assert.Equal(3, F.OrderButtons.Count);

                // A sign-in that times out is reported the same way.
                using var silent = new TcpListener(IPAddress.Loopback, 0);
                // The listener is started but never accepts, so nothing ever answers. The
                // plug-in's HTTP request hangs until its client times out. The front is stopped
                // before the config is written, so only the fresh start sees this base URL.
                silent.Start();
                F.Quit();
                mark = Configure(("BaseUrl", $"http://{silent.LocalEndpoint}"));
                F.Start();
                Assert.True(Said(mark, "[message error] Ошибка авторизации в сервисе QUASANIX. Проверьте наличие интернета"));
                Assert.True(Said(mark, "[front] plug-in started"));
            }
            finally
            {
                // Restores the config and waits for a successful sign-in, then restarts so later
                // tests begin from a normal start.
                WaitFor(Restore(), "Saved token");
                Restart();
            }
        }

        [Fact]
        public void AddGuestButtonAttachesAKnownGuestOnly()
        {
            var order = Attach(200, A);
            Assert.Equal(A, Guest(order));
            Assert.Equal("CaldeLin Client", F.Clients.Single(c => c.Id == order.Customers.Single()).Name);

            var mark = Mark();
            // A random id is unknown to the fake server, so the attach fails, and no record or
            // customer is left on the order.
            var unknown = Attach(200, Guid.NewGuid().ToString());
            Assert.True(Said(mark, "[popup error] Не удалось найти или добавить гостя в заказ."));
            Assert.Null(Record(unknown));
            Assert.Empty(unknown.Customers);

            // A new guest on a closed order is credited when the order closes again.
            var closed = PaidAndClosed(300, 100);
            // After B is attached to the closed order, unpaying and closing again sends the order
            // with B. The expected accruals across the tests match 5% of the part not paid with
            // bonuses: 300 gives 15 here, 200 gives 10, and 300 with 100 paid gives 10.
            var before = _till.Balance(B);
            _till.Answers.Add(Card(B));
            F.Button(AddGuest);
            F.Unpay();
            F.Close();
            Assert.Equal(OrderStatus.Closed, closed.Status);
            Assert.Equal(before + 15, _till.Balance(B));
        }

        [Fact]
        public void BalanceButtonShowsTheBonusesAvailableForTheOrder()
        {
            var order = Attach(1000, B);
            var mark = Mark();
            F.Button(ShowBalance);
            // The balance shown is B's balance on the fake server, formatted as currency with two
            // decimals.
            Assert.True(Said(mark, $"по заказу №{order.Number} для клиента QUASANIX: {_till.Balance(B):C2}"));
        }

        [Fact]
        public void DetachButtonRemovesRecordClientAndPayment()
        {
            var order = Attach(200, A);
            // The queued "50" answers the bonus-amount dialog opened by `F.Pay`.
            _till.Answers.Add("50");
            F.Pay(50);
            Assert.Single(order.PaymentItems);

            F.Button(Detach);
            Assert.Null(Record(order));
            Assert.Empty(order.Customers);
            Assert.Empty(order.PaymentItems);
        }

        [Fact]
        public void PaymentScreenShowsBonusesAndAFailureCancelsTheMove()
        {
            var order = Attach(200, A);
            var mark = Mark();
            // For a 300 order A is offered 300 in other tests, and here 200 is offered for a 200
            // order. The payment-screen message is checked against the order sum.
            F.PayScreen();
            Assert.True(Said(mark, $"по заказу №{order.Number} для клиента QUASANIX: {200:C2}"));
            Assert.True(Said(mark, $"[front] payment screen of order #{order.Number}"));

            // Changing the only user's PIN from "1234" leaves the plug-in without a matching user,
            // so the move to the payment screen is refused. The PIN is restored in `finally`
            // because the fixture's user list is shared.
            var admin = F.Users.Single(u => u.Pin == "1234");
            admin.Pin = "0000";
            try
            {
                mark = Mark();
                F.PayScreen();
                Assert.True(Said(mark, "[popup error] Некорректный пни-код"));
                Assert.True(Said(mark, "[front] move to the payment screen cancelled"));
            }
            finally
            {
                admin.Pin = "1234";
            }
        }

        [Fact]
        public void AddedPaymentIsClampedToTheLimitFromQuasanix()
        {
            var order = Attach(300, A);
            var mark = Mark();
            // The user answers 1000, but the dialog is bounded at 300, the limit for A on a 300
            // order. The payment item ends with sum 300, min 0 and max 300.
            _till.Answers.Add("1000");
            F.Pay(1);
            Assert.True(Said(mark, "[dialog number] Введите количество (300;"));
            var item = order.PaymentItems.Single();
            Assert.Equal((300m, 0m, 300m), (item.Sum, item.MinSum, item.MaxSum));

            // C has a zero limit, so no amount dialog is shown and no answer needs to be queued.
            // The payment is refused without adding an item.
            var none = Attach(300, C);
            mark = Mark();
            F.Pay(1);
            Assert.True(Said(mark, "Максимальная сумма бонусов для данного гостя равна нулю"));
            Assert.Empty(none.PaymentItems);
        }

        [Fact]
        public void PayingWritesTheBonusesOffInQuasanix()
        {
            var before = _till.Balance(A);
            var order = PaidAndClosed(300, 100);
            Assert.Equal(OrderStatus.Closed, order.Status);
            // 100 bonuses are written off and 10 are accrued for the 200 paid by other means.
            Assert.Equal(before - 100 + 10, _till.Balance(A));
            var record = Record(order);
            // The record marks the order closed and sent, and it stores the write-off.
            Assert.Equal((true, true, 100), ((bool)record["orderClosed"], (bool)record["orderSended"], (int)record["writeOffBonuses"]));
        }

        [Fact]
        public void ClosingWithoutPluginPaymentReportsZeroWrittenOff()
        {
            var order = Attach(200, A);
            var before = _till.Balance(A);
            var mark = Mark();
            F.Close();
            Assert.True(Said(mark, $"Заказ №{order.Number} успешно отправлен в сервис QUASANIX."));
            Assert.Equal(before + 10, _till.Balance(A));
            // Closing with no plug-in payment still sends the order. The record stores a write-off
            // of 0, and the guest gets the full accrual.
            Assert.Equal(0, (int)Record(order)["writeOffBonuses"]);
        }

        [Fact]
        public void DeletingThePaymentCancelsTheWriteOffAndKeepsTheGuest()
        {
            var before = _till.Balance(A);
            var order = PaidAndClosed(300, 100);
            // The transaction id is kept so the test can check that unpaying starts a new
            // transaction.
            var transaction = (string)Record(order)["transactionId"];

            // Unpaying cancels both the write-off and the accrual, so the balance returns exactly
            // to its starting value. The guest stays attached with a new transaction id, and the
            // order is no longer marked closed.
            F.Unpay();
            Assert.Equal(before, _till.Balance(A));
            var record = Record(order);
            Assert.Equal(A, Guest(order));
            Assert.False((bool)record["orderClosed"]);
            Assert.NotEqual(transaction, (string)record["transactionId"]);
        }

        [Fact]
        public void ReturningThePaymentCancelsTheWriteOffAndDropsTheGuest()
        {
            var before = _till.Balance(A);
            var order = PaidAndClosed(300, 100);

            var mark = Mark();
            // A return also restores the balance but detaches the guest, removing the whole
            // record.
            F.Return();
            Assert.True(Said(mark, "Возврат бонусов прошел успешно. Гость отвязан от заказа."));
            Assert.Equal(before, _till.Balance(A));
            Assert.Null(Record(order));
        }

        [Fact]
        public void DeletingASentOrderCancelsItInQuasanix()
        {
            var order = Attach(200, A);
            var before = _till.Balance(A);
            F.Close();
            Assert.Equal(before + 10, _till.Balance(A));

            // Deleting a sent order takes back the 10 accrued at close and removes the record.
            F.Delete();
            Assert.Equal(before, _till.Balance(A));
            Assert.Null(Record(order));
        }

        [Fact]
        public void SplitOrdersGetTheGuestAndTheSourceRecordGoes()
        {
            var source = Attach(300, A);
            F.Split(2);
            // The split parts are taken as the last two orders, which assumes the front appends
            // them. The source's record is gone, and each part gets guest A with its own
            // transaction id.
            var parts = F.Orders.TakeLast(2).ToList();
            Assert.Null(Record(source));
            Assert.All(parts, p => Assert.Equal(A, Guest(p)));
            Assert.NotEqual((string)Record(parts[0])["transactionId"], (string)Record(parts[1])["transactionId"]);
        }

        [Fact]
        public void OrderClosedWhileQuasanixIsDownIsSentFromThePluginsMenu()
        {
            var order = Attach(200, A);
            var mark = Mark();
            // The fake server is stopped so the close cannot be sent. The order still closes, with
            // `orderSended` left false.
            _till.Quasanix.StopAsync().Wait();
            try
            {
                F.Close();
                Assert.True(Said(mark, $"Не удалось отправить информацию по заказу №{order.Number}"));
                Assert.False((bool)Record(order)["orderSended"]);
            }
            finally
            {
                // A new fake server is started on the same port with the same secret, so the
                // plug-in's configured URL and credentials work again.
                _till.Quasanix = QuasanixServer.Start(_till.QuasanixPort, _till.Secret);
            }

            var before = _till.Balance(A);
            // The menu action resends unsent orders. This one is then marked sent, and A gets the
            // 10 that the failed close did not deliver.
            F.Menu(SendUnsent);
            Assert.True((bool)Record(order)["orderSended"]);
            Assert.Equal(before + 10, _till.Balance(A));
        }

        [Fact]
        public void SettingsChangesWarnApplyThePinAndSignInAgain()
        {
            // The `BaseUrl` points at a port with nothing listening, so signing in again with the
            // new settings fails. The waiter-port change should only produce a warning that a
            // restart is needed.
            var mark = Configure(("WaiterPort", _till.WaiterPort + 1), ("Pin", "4321"), ("BaseUrl", $"http://127.0.0.1:{NancyTests.FreePort()}"));
            try
            {
                WaitFor(mark, "Ошибка авторизации в сервисе QUASANIX после обновления настроек конфигурации");
                Assert.True(Said(mark, "[message warning] Чтобы измененные настройки Loyalty WebServer вступили в силу, перезагрузите iikoFront."));
                Assert.True(Said(mark, "Incorrect authorization data after updating data in configuration settings."));
            }
            finally
            {
                // Waiting for "Saved token" confirms the plug-in signed in again with the original
                // settings before the next test runs.
                WaitFor(Restore(), "Saved token");
            }
        }

        [Fact]
        public void WaiterServerChecksInReportsBonusesAndChecksOut()
        {
            var order = F.Order(300);
            // The base address ends with a slash, so each relative path below resolves under
            // `/CaldeLin/orders/`.
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_till.WaiterPort}/CaldeLin/orders/") };

            // Check-in takes the card JSON as a string in `value`. It answers 204, attaches A as
            // both record and customer, and makes the loyalty and payment-limit endpoints report
            // 300 for this 300 order.
            var checkin = http.PostAsJsonAsync($"{order.Id}/checkin", new { value = Card(A) }).Result;
            Assert.Equal(HttpStatusCode.NoContent, checkin.StatusCode);
            Assert.Equal(A, Guest(order));
            Assert.Single(order.Customers);
            Assert.Equal(300m, (decimal)JsonNode.Parse(http.GetStringAsync($"{order.Id}/loyalty").Result)["userWallets"][0]["balance"]);
            Assert.Equal(300m, (decimal)JsonNode.Parse(http.GetStringAsync($"{order.Id}/payment-limits").Result)["bonusSum"]);

            var checkout = http.PostAsync($"{order.Id}/checkout", new StringContent("{}")).Result;
            Assert.Equal(HttpStatusCode.NoContent, checkout.StatusCode);
            Assert.Null(Record(order));
            Assert.Empty(order.Customers);

            // Once no guest is attached, loyalty answers 204 with an empty body instead of an
            // error.
            var noGuest = http.GetAsync($"{order.Id}/loyalty").Result;
            Assert.Equal(HttpStatusCode.NoContent, noGuest.StatusCode);
            Assert.Empty(noGuest.Content.ReadAsStringAsync().Result);

            // A malformed order id gives 400. The expected message is taken from the runtime's own
            // `Guid.Parse` exception, so the test does not hard-code its wording.
            var bad = http.PostAsJsonAsync("not-a-guid/checkin", new { value = Card(A) }).Result;
            Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
            var error = Assert.Throws<FormatException>(() => Guid.Parse("not-a-guid"));
            Assert.Equal(error.Message, (string)JsonNode.Parse(bad.Content.ReadAsStringAsync().Result)["message"]);
        }

        [Fact]
        public void UnloadingDisposesAllItRegistered()
        {
            var order = Attach(200, A);
            var mark = Mark();
            // After `Quit`, every payment system and button must be gone, the payment screen must
            // show no bonus message, and the waiter server must no longer accept connections.
            F.Quit();
            try
            {
                Assert.Empty(F.PaymentSystems);
                Assert.Empty(F.OrderButtons);
                Assert.Empty(F.MenuButtons);
                F.PayScreen();
                Assert.False(Said(mark, "доступных к списанию"));
                using var http = new HttpClient();
                Assert.ThrowsAny<Exception>(() => http.GetAsync($"http://127.0.0.1:{_till.WaiterPort}/CaldeLin/orders/{order.Id}/loyalty").Result);
            }
            finally
            {
                // Restarting in `finally` keeps later tests working even if an assertion above
                // fails. Its startup log is then checked against the same mark.
                F.Start();
            }

            Assert.True(Said(mark, "Loyalty WebServer started successfully"));
        }

        [Fact]
        public void RequestTimeoutUnder30IsRaisedTo30WithAWarning()
        {
            // A 10-second timeout is below the minimum of 30. The plug-in warns and uses 30
            // instead.
            var mark = Configure(("RequestTimeoutPerSec", 10));
            try
            {
                WaitFor(mark, "Saved token");
                Assert.True(Said(mark, "[message warning] Некорректное значение для 'RequestTimeoutPerSec'. Минимальное значение - 30 секунд."));
                // The shared HTTP client is a private static field of `ApiClient`, read through
                // reflection to check the timeout that was actually applied.
                var client = (HttpClient)typeof(ApiClient).GetField("_httpClient", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.Equal(TimeSpan.FromSeconds(30), client.Timeout);
            }
            finally
            {
                WaitFor(Restore(), "Saved token");
            }
        }

        [Fact]
        public void PinThatIsNotAllDigitsFallsBackToTheDefaultPin()
        {
            // A PIN with letters is rejected in favour of the default. With the default PIN,
            // attaching a guest works and no authorization error appears.
            var mark = Configure(("Pin", "12ab"));
            try
            {
                WaitFor(mark, "[message error] Некорректный формат пин-кода. Будет указан пин-код по умолчанию.");
                var order = Attach(200, A);
                Assert.True(Said(mark, $"Гость успешно привязан к заказу №{order.Number}."));
                Assert.False(Said(mark, "Incorrect authorization data"));
            }
            finally
            {
                // Restoring the original PIN is confirmed by the plug-in's "Update parametr Pin"
                // log line.
                WaitFor(Restore(), "Update parametr Pin");
            }
        }

        [Fact]
        public void PaymentTypeMustBeExactlyOneAndWellConfigured()
        {
            // There must be exactly one enabled, visible payment type with this system key. Each
            // case breaks one of those conditions and expects its own error at start, while the
            // plug-in still finishes starting.
            var type = F.PaymentTypes.Single(t => t.PaymentSystemKey == "CaldeLin API");
            var second = new PaymentType { Name = "CaldeLin 2", PaymentSystemKey = type.PaymentSystemKey, IsEnabled = true, IsCombinable = true, FiscalizeAsDiscount = true };
            var cases = new (Action Change, string Message)[]
            {
                (() => type.IsEnabled = false, "Отсутствует тип оплаты. Создайте тип оплаты."),
                (() => F.PaymentTypes.Add(second), "Найдено больше одного типа оплаты. Удалите лишние типы оплаты."),
                (() => type.IsHidden = true, "Тип оплаты настроен некорректно. Настройте корректный тип оплаты.")
            };
            try
            {
                foreach (var (change, message) in cases)
                {
                    change();
                    var mark = Restart();
                    Assert.True(Said(mark, "[message error] " + message), message);
                    Assert.True(Said(mark, "[front] plug-in started"));
                    (type.IsEnabled, type.IsHidden) = (true, false);
                    // Each case undoes its change before the next, so every restart sees only one
                    // fault. Removing `second` when it was never added does nothing.
                    F.PaymentTypes.Remove(second);
                }
            }
            finally
            {
                (type.IsEnabled, type.IsHidden) = (true, false);
                F.PaymentTypes.Remove(second);
                // The restart in `finally` brings the plug-in back up with a valid payment type
                // for later tests.
                Restart();
            }
        }

        [Fact]
        public void FractionalOrOverTheLimitBonusPaymentIsRefused()
        {
            var order = Attach(300, A);
            var before = _till.Balance(A);
            _till.Answers.Add("100");
            F.Pay(1);
            var item = order.PaymentItems.Single();

            // A fractional bonus amount is refused when the order closes.
            item.Sum = 100.5m;
            var mark = Mark();
            F.Close();
            Assert.True(Said(mark, "[error] PaymentActionFailedException: Количество списываемых бонусов должно быть целым."));

            item.Sum = 100;
            // With the result sum lowered to 50, the limit becomes 50, so a 100 write-off is
            // refused as over the limit. The order stays New, and A's balance is unchanged.
            order.ResultSum = 50;
            mark = Mark();
            F.Close();
            Assert.True(Said(mark, "[error] PaymentActionFailedException: Максимальная сумма бонусов для данного гостя меньше указанной. Доступно: 50, указано: 100"));
            Assert.Equal(OrderStatus.New, order.Status);
            Assert.Equal(before, _till.Balance(A));
        }

        [Fact]
        public void CombinedOrderFindsTheGuestByItsGroupIdAndCancelsAClosedOne()
        {
            var main = Attach(200, A);
            F.Close();
            var before = _till.Balance(A);
            var member = F.Order(150);
            // The new order joins the closed order's group, so the plug-in can find the guest
            // through the group id.
            member.GroupOrderId = main.Id;

            var mark = Mark();
            F.Button(ShowBalance);
            Assert.True(Said(mark, $"по заказу №{member.Number} для клиента QUASANIX: {150:C2}"));
            Assert.Equal(A, Guest(member));
            // Pressing Balance on the member cancels the closed group order, which removes the 10
            // accrued when it closed. The member gets guest A with 150 available, its own sum.
            Assert.Equal(before - 10, _till.Balance(A));
        }

        [Fact]
        public void OrderInUseIsRetriedAfterTwoSecondsAndTheGuestAttached()
        {
            var order = F.Order(200);
            // With the order marked as in use elsewhere, the test expects an error message first
            // and then a successful attach after the plug-in retries.
            order.InUseElsewhere = 1;
            _till.Answers.Add(Card(A));
            var mark = Mark();
            var watch = Stopwatch.StartNew();
            F.Button(AddGuest);
            // The retry waits two seconds. The check allows 1.9 seconds for timer imprecision.
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(1.9));
            Assert.True(Said(mark, $"[message error] Не удается добавить гостя в заказ №{order.Number}."));
            Assert.True(Said(mark, $"Гость успешно привязан к заказу №{order.Number}."));
            Assert.Single(order.Customers);
            Assert.Equal(A, Guest(order));
        }
    }
}
