/*
 * Sets up the in-memory organization, loads option-set rows from a csv and registers the
 * purchase-order steps. It then plays a scenario through the service: a sales order, two purchase
 * orders, two lines, a quantity change, an order tax-rate change and a line delete. After each
 * action Print reads both orders back, so the output shows what the steps wrote. The tests reuse
 * RegisterSteps and SchemaPath, so both run the same pipeline.
 */
using System;
using System.IO;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Stubs;

namespace Example
{
    /// <summary>
    /// The start: registers the plug-in steps on the stand-in organization as the host does, then
    /// takes a sales order and two purchase orders through the messages that the steps handle.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Resolved against the build output directory, not the working directory, so the csv must
        /// be copied to a schema folder there; LoadOptionSets throws if it is absent.
        /// </summary>
        public static readonly string SchemaPath = Path.Combine(AppContext.BaseDirectory, "schema", "optionsets.csv");

        /// <summary>The host's registration of the plug-in steps.</summary>
        public static void RegisterSteps(Organization organization)
        {
            // Within one message, entity and stage, the stub runs steps by ascending order.
            // Numbering runs at pre-operation on Create, so whatever it sets on the Target is
            // saved with the new order.
            organization.Register(new AutoNumber.AutoNumber(), "Create", "pm_purchaseorder", Organization.PreOperation, 1);
            // "Discount" is the key under which the after image of the order appears in
            // PostEntityImages.
            organization.Register(new PurchaseOrderLineItem.UpdatePO_onlines(), "Update", "pm_purchaseorder", Organization.PostOperation, 1, postImage: "Discount");
            organization.Register(new PurchaseOrderLineItem.PlineItem_PreOperation(), "Update", "pm_purchaseorderlineitem", Organization.PreOperation, 1);
            // One instance serves three messages. Its Delete step runs at pre-operation, while the
            // line is still stored, with a pre image named "image".
            var salesTax = new PoSalesTax_PurchaseManager.PoSalesTax();
            organization.Register(salesTax, "Create", "pm_purchaseorderlineitem", Organization.PostOperation, 1);
            organization.Register(salesTax, "Update", "pm_purchaseorderlineitem", Organization.PostOperation, 1);
            organization.Register(salesTax, "Delete", "pm_purchaseorderlineitem", Organization.PreOperation, 1, preImage: "image");
            // Order 2 on the same messages and stages as PoSalesTax makes PlineItem run after
            // PoSalesTax on every line create, update and delete.
            var lineItem = new PurchaseOrderLineItem.PlineItem();
            organization.Register(lineItem, "Create", "pm_purchaseorderlineitem", Organization.PostOperation, 2);
            organization.Register(lineItem, "Update", "pm_purchaseorderlineitem", Organization.PostOperation, 2, preImage: "image");
            organization.Register(lineItem, "Delete", "pm_purchaseorderlineitem", Organization.PreOperation, 2);
        }

        public static void Main()
        {
            var organization = new Organization();
            organization.LoadOptionSets(SchemaPath);
            RegisterSteps(organization);
            IOrganizationService service = organization.Service;

            // No step is registered for salesorder, so it is stored as given; the tests expect its
            // shipping code, date and account to reach the purchase order.
            var salesOrder = new Entity("salesorder");
            salesOrder["shippingmethodcode"] = new OptionSetValue(3);
            salesOrder["requestdeliveryby"] = new DateTime(2027, 1, 15);
            salesOrder["pm_account"] = new EntityReference("account", new Guid("a1000000-0000-0000-0000-000000000001"));
            Guid salesOrderId = service.Create(salesOrder);

            var first = new Entity("pm_purchaseorder");
            first["pm_orderid"] = new EntityReference("salesorder", salesOrderId);
            first["pm_shipping"] = new Money(10m);
            first["pm_orderdiscount"] = new Money(5m);
            Guid firstId = service.Create(first);
            // A bare order for contrast: no sales order, shipping, discount or lines.
            Guid secondId = service.Create(new Entity("pm_purchaseorder"));
            Print(service, "Created two purchase orders", firstId, secondId);

            // The label reads pm_extendendamount as a unit cost. The tests expect such a line of 2
            // x 50 that ends at rate 8 to total 108.
            Guid lineA = service.Create(Line(firstId, 2m, 50m, 10m));
            Print(service, "Added line A (2 x 50, tax rate 10)", firstId, secondId);
            Guid lineB = service.Create(Line(firstId, 1m, 30m, 10m));
            Print(service, "Added line B (1 x 30, tax rate 10)", firstId, secondId);

            var quantity = new Entity("pm_purchaseorderlineitem", lineA);
            quantity["pm_quantity"] = 3m;
            service.Update(quantity);
            Print(service, "Line A quantity set to 3", firstId, secondId);

            // On the order, pm_tax is a plain decimal rate, while on a line pm_tax holds a Money
            // amount.
            var taxRate = new Entity("pm_purchaseorder", firstId);
            taxRate["pm_tax"] = 8m;
            service.Update(taxRate);
            Print(service, "Order tax rate set to 8", firstId, secondId);

            service.Delete("pm_purchaseorderlineitem", lineB);
            Print(service, "Deleted line B", firstId, secondId);
        }

        static Entity Line(Guid purchaseOrderId, decimal quantity, decimal cost, decimal taxRate)
        {
            var line = new Entity("pm_purchaseorderlineitem");
            line["pm_purchaseorderid"] = new EntityReference("pm_purchaseorder", purchaseOrderId);
            line["pm_quantity"] = quantity;
            line["pm_extendendamount"] = new Money(cost);
            line["pm_taxrate"] = taxRate;
            return line;
        }

        /// <summary>
        /// Orders are read only after the action and all nested plug-in calls have finished. An
        /// absent attribute gives null, which ?. carries through and concatenation prints as
        /// nothing.
        /// </summary>
        static void Print(IOrganizationService service, string step, params Guid[] purchaseOrderIds)
        {
            Console.WriteLine(step);
            foreach (Guid id in purchaseOrderIds)
            {
                Entity order = service.Retrieve("pm_purchaseorder", id, new ColumnSet(true));
                Console.WriteLine("  " + order.GetAttributeValue<string>("pm_purchaseordernumber")
                    + ": subtotal " + order.GetAttributeValue<Money>("pm_subtotal")?.Value
                    + ", total tax " + order.GetAttributeValue<Money>("pm_totaltax")?.Value
                    + ", total amount " + order.GetAttributeValue<Money>("pm_totalamount")?.Value
                    + ", shipping method " + order.GetAttributeValue<OptionSetValue>("pm_shippingmethod")?.Value
                    + ", desired ship date " + order.GetAttributeValue<DateTime?>("pm_desiredshipdate")?.ToString("yyyy-MM-dd")
                    + ", account " + order.GetAttributeValue<EntityReference>("pm_accountid")?.Id);
            }
        }
    }
}
