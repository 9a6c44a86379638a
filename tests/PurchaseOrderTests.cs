/*
 * Checks the registered jobs and the rules under them end to end. Each test works only through the
 * service, so every step fires as in use, then reads records back and compares values. xUnit makes
 * a new class instance per test, so each test gets its own store, counters and registrations from
 * the constructor. Helpers create sales orders, purchase orders, lines with given amounts or with
 * quantity, cost and rate, and auto-number counters.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test starts the stand-in organization with the start's registration and the shipped
    /// schema, acts as a user would and reads what the plug-ins computed.
    /// </summary>
    public class PurchaseOrderTests
    {
        static readonly DateTime ShipDate = new DateTime(2027, 3, 1);
        static readonly EntityReference Account = new EntityReference("account", Guid.NewGuid());

        readonly IOrganizationService service;

        public PurchaseOrderTests()
        {
            var organization = new Organization();
            organization.LoadOptionSets(Example.Program.SchemaPath);
            Example.Program.RegisterSteps(organization);
            service = organization.Service;
        }

        /// <summary>
        /// The sales order is created first so the order can reference its id. A caller's own
        /// entity is filled in and saved, which lets a test preset attributes such as
        /// pm_shippingmethod.
        /// </summary>
        Guid CreatePurchaseOrder(int shippingMethodCode, decimal shipping, decimal discount, Entity order = null)
        {
            var salesOrder = new Entity("salesorder");
            salesOrder["shippingmethodcode"] = new OptionSetValue(shippingMethodCode);
            salesOrder["requestdeliveryby"] = ShipDate;
            salesOrder["pm_account"] = Account;
            order = order ?? new Entity("pm_purchaseorder");
            order["pm_orderid"] = new EntityReference("salesorder", service.Create(salesOrder));
            order["pm_shipping"] = new Money(shipping);
            order["pm_orderdiscount"] = new Money(discount);
            return service.Create(order);
        }

        /// <summary>
        /// Gives the line finished amounts with total = subtotal + tax, for example 50 and 5 give
        /// 55, and no quantity, cost or rate.
        /// </summary>
        Guid CreateLineWithAmounts(Guid purchaseOrderId, decimal subtotal, decimal tax)
        {
            var line = new Entity("pm_purchaseorderlineitem");
            line["pm_purchaseorderid"] = new EntityReference("pm_purchaseorder", purchaseOrderId);
            line["pm_subtotal"] = new Money(subtotal);
            line["pm_tax"] = new Money(tax);
            line["pm_totalamount"] = new Money(subtotal + tax);
            return service.Create(line);
        }

        Guid CreateLine(Guid purchaseOrderId, decimal quantity, decimal cost, decimal taxRate)
        {
            var line = new Entity("pm_purchaseorderlineitem");
            line["pm_purchaseorderid"] = new EntityReference("pm_purchaseorder", purchaseOrderId);
            line["pm_quantity"] = quantity;
            line["pm_extendendamount"] = new Money(cost);
            line["pm_taxrate"] = taxRate;
            return service.Create(line);
        }

        Entity Read(string entityName, Guid id)
        {
            return service.Retrieve(entityName, id, new ColumnSet(true));
        }

        static decimal? Amount(Entity record, string attribute)
        {
            return record.GetAttributeValue<Money>(attribute)?.Value;
        }

        void UpdateLineQuantity(Guid lineId, decimal quantity)
        {
            var line = new Entity("pm_purchaseorderlineitem", lineId);
            line["pm_quantity"] = quantity;
            service.Update(line);
        }

        /// <summary>
        /// A null isAuto or prefix is sent as a null attribute. The stub drops null values when it
        /// stores a record, so the stored counter lacks that attribute entirely.
        /// </summary>
        Guid CreateCounter(int begin, int current, bool? isAuto, string prefix = null, string separator = "-")
        {
            var counter = new Entity("pm_autonumber");
            counter["pm_entityname"] = "pm_purchaseorder";
            counter["pm_prefix"] = prefix;
            counter["pm_seperator"] = separator;
            counter["pm_beginnumber"] = begin;
            counter["pm_uniquenumber"] = current;
            counter["pm_isauto"] = isAuto;
            return service.Create(counter);
        }

        string CreateNumberedOrder()
        {
            Guid id = service.Create(new Entity("pm_purchaseorder"));
            return Read("pm_purchaseorder", id).GetAttributeValue<string>("pm_purchaseordernumber");
        }

        // The five jobs.

        [Fact]
        public void AutoNumber_NumbersNewPurchaseOrders()
        {
            Assert.Equal("PORD-0001", CreateNumberedOrder());
            // No counter is created in this test, so the [0] below relies on the first create
            // having stored one.
            var plugin = new AutoNumber.AutoNumber();
            // A concurrent create read the counter before the next create saved it.
            Entity counterReadEarlier = plugin.GetAllAutoNumbers(service, "pm_purchaseorder")[0];
            Assert.Equal("PORD-0002", CreateNumberedOrder());

            var order = new Entity("pm_purchaseorder");
            // counterReadEarlier was read while 0002 was still next, yet 0003 is expected, so
            // numbering from a stale read must not repeat an issued number.
            plugin.UpdateEntity(counterReadEarlier, order, service, "pm_purchaseordernumber", null);
            Assert.Equal("PORD-0003", order["pm_purchaseordernumber"]);
        }

        [Fact]
        public void PoSalesTax_SumsLineAmountsOntoTheOrder()
        {
            Guid orderId = CreatePurchaseOrder(3, 0m, 0m);
            CreateLineWithAmounts(orderId, 50m, 5m);
            Guid lineId = CreateLine(orderId, 1m, 20m, 10m);
            // The rate-based line adds no tax on create, because the step that computes line
            // amounts is registered for Update only. The total tax is therefore just the first
            // line's 5.
            Assert.Equal(5m, Amount(Read("pm_purchaseorder", orderId), "pm_totaltax"));

            // 2 x 20 = 40 at rate 10.
            UpdateLineQuantity(lineId, 2m);
            // The updated line now has tax 4.
            Assert.Equal(9m, Amount(Read("pm_purchaseorder", orderId), "pm_totaltax"));
        }

        [Fact]
        public void PlineItem_OnCreateComputesTotalsAndCopiesSalesOrderDetails()
        {
            Guid orderId = CreatePurchaseOrder(3, 10m, 5m);
            CreateLineWithAmounts(orderId, 50m, 5m);

            Entity order = Read("pm_purchaseorder", orderId);
            // Lines 50 - discount 5 + tax 5 + shipping 10.
            Assert.Equal(50m, Amount(order, "pm_subtotal"));
            Assert.Equal(60m, Amount(order, "pm_totalamount"));
            // This value depends on the option-set csv loaded in the constructor, so a change to
            // that file can change it.
            Assert.Equal(100000002, order.GetAttributeValue<OptionSetValue>("pm_shippingmethod").Value);
            Assert.Equal(ShipDate, order.GetAttributeValue<DateTime>("pm_desiredshipdate"));
            Assert.Equal(Account.Id, order.GetAttributeValue<EntityReference>("pm_accountid").Id);

            // An order without a sales order gets its totals on line create and update too.
            Guid plainOrderId = service.Create(new Entity("pm_purchaseorder"));
            // 1 x 20 at rate 0 raised to quantity 2 gives subtotal 40 and no tax; with no shipping
            // or discount on the order, the total is 40.
            UpdateLineQuantity(CreateLine(plainOrderId, 1m, 20m, 0m), 2m);
            Assert.Equal(40m, Amount(Read("pm_purchaseorder", plainOrderId), "pm_totalamount"));
        }

        [Fact]
        public void PlineItemPreOperation_ComputesLineAmountsOnUpdate()
        {
            // 1 x 20 at rate 5, then quantity 3: 3 x 20 = 60, 5% of 60 = 3, and 60 + 3 = 63.
            Guid lineId = CreateLine(CreatePurchaseOrder(3, 0m, 0m), 1m, 20m, 5m);
            UpdateLineQuantity(lineId, 3m);

            Entity line = Read("pm_purchaseorderlineitem", lineId);
            Assert.Equal(60m, Amount(line, "pm_subtotal"));
            Assert.Equal(3m, Amount(line, "pm_tax"));
            Assert.Equal(63m, Amount(line, "pm_totalamount"));
        }

        [Fact]
        public void UpdatePOOnLines_CopiesTaxRateToLinesAndTotalsTheOrder()
        {
            Guid orderId = CreatePurchaseOrder(3, 10m, 5m);
            Guid lineId = CreateLine(orderId, 2m, 50m, 10m);
            var order = new Entity("pm_purchaseorder", orderId);
            order["pm_tax"] = 8m;
            service.Update(order);

            Entity line = Read("pm_purchaseorderlineitem", lineId);
            // The line started at rate 10, where 2 x 50 would total 110. After the order update,
            // rate 8 is expected on the line, and 100 + 8 = 108.
            Assert.Equal(8m, line.GetAttributeValue<decimal>("pm_taxrate"));
            Assert.Equal(108m, Amount(line, "pm_totalamount"));
            // Line total 108 + shipping 10 - discount 5.
            Assert.Equal(113m, Amount(Read("pm_purchaseorder", orderId), "pm_totalamount"));
        }

        // The rules the jobs rest on.

        [Fact]
        public void AutoNumber_UsesCounterPrefixAndSeparatorAndGrowsPastFourDigits()
        {
            // With the counter at 999, the next number is 1000, shown in full rather than cut to
            // four digits, with the counter's own prefix and separator.
            CreateCounter(1, 999, true, "PO", "/");

            Assert.Equal("PO/1000", CreateNumberedOrder());
        }

        [Fact]
        public void AutoNumber_CounterNotAutoIssuesItsCurrentNumberAndStoresTheNext()
        {
            // With isAuto false, the current 7 is issued and 8 stored, then 8 is issued and 9
            // stored.
            Guid counterId = CreateCounter(7, 7, false);

            Assert.Equal("PORD-0007", CreateNumberedOrder());
            Assert.Equal("PORD-0008", CreateNumberedOrder());
            Assert.Equal(9, Read("pm_autonumber", counterId).GetAttributeValue<int>("pm_uniquenumber"));
        }

        [Fact]
        public void AutoNumber_CounterWithoutIsAutoFailsTheCreate()
        {
            // The stored counter has no pm_isauto at all. Because numbering runs at pre-operation,
            // the expected exception leaves the stub before it stores the order.
            CreateCounter(1, 2, null);

            Assert.Throws<InvalidPluginExecutionException>(() => service.Create(new Entity("pm_purchaseorder")));
        }

        [Fact]
        public void PlineItemPreOperation_ZeroQuantityBecomesOne()
        {
            // The subtotal becomes 20 = 1 x 20 once the zero quantity turns into one.
            Guid lineId = CreateLine(CreatePurchaseOrder(3, 0m, 0m), 2m, 20m, 0m);
            UpdateLineQuantity(lineId, 0m);

            Entity line = Read("pm_purchaseorderlineitem", lineId);
            Assert.Equal(1m, line.GetAttributeValue<decimal>("pm_quantity"));
            Assert.Equal(20m, Amount(line, "pm_subtotal"));
        }

        [Fact]
        public void PlineItem_IgnoresDiscountAboveSubtotalAndKeepsShippingMethodWithoutLabelMatch()
        {
            var order = new Entity("pm_purchaseorder");
            // The order has a preset option and sales-order code 6. Its discount of 100 exceeds
            // the 50 subtotal.
            order["pm_shippingmethod"] = new OptionSetValue(100000003);
            // Full Load has no purchase-order option.
            Guid orderId = CreatePurchaseOrder(6, 0m, 100m, order);
            CreateLineWithAmounts(orderId, 50m, 5m);

            Entity saved = Read("pm_purchaseorder", orderId);
            // Lines 50 (discount 100 ignored) + tax 5.
            Assert.Equal(55m, Amount(saved, "pm_totalamount"));
            Assert.Equal(100000003, saved.GetAttributeValue<OptionSetValue>("pm_shippingmethod").Value);
        }

        [Fact]
        public void PoSalesTax_TakesADeletedLineOutOfTheSums()
        {
            Guid orderId = CreatePurchaseOrder(3, 0m, 0m);
            CreateLineWithAmounts(orderId, 50m, 5m);
            Guid lineId = CreateLineWithAmounts(orderId, 20m, 2m);
            // The delete steps run at pre-operation while the line is still stored. The expected
            // sums of the remaining line alone therefore mean the steps themselves leave the
            // deleted line out.
            service.Delete("pm_purchaseorderlineitem", lineId);

            Entity order = Read("pm_purchaseorder", orderId);
            Assert.Equal(5m, Amount(order, "pm_totaltax"));
            Assert.Equal(50m, Amount(order, "pm_subtotal"));
            Assert.Equal(55m, Amount(order, "pm_totalamount"));
        }
    }
}
