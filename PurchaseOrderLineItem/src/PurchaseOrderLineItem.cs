/*
 * Keeps a purchase order's money totals in step with its line items. PlineItem re-reads the
 * triggering line and branches on the message. On Create it sums the lines, applies the order's
 * discount, tax and shipping, and copies shipping method, delivery date and account from a linked
 * sales order. On Delete it sums all lines and subtracts the one being removed; on Update it
 * writes the sums for the pre-image's order, then a total adjusted for discount and shipping.
 * RetrieveMultipleLineItems feeds all three branches, and the two option-set helpers carry a
 * shipping method between entities by its label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.Metadata;

namespace PurchaseOrderLineItem
{
    class HelperClass
    {
        
    }

    /// <summary>
    /// Logical names for pm_purchaseorderlineitem; RetrieveMultipleLineItems takes the entity and
    /// parent lookup names from here, while Execute spells most names inline.
    /// </summary>
    class PLineItemEntity_Attributes
    {
        internal const string ENTITYNAME = "pm_purchaseorderlineitem";

        internal const string PRICE_PER_UNIT = "pm_priceperunit";
        internal const string QUANTITY = "pm_quantity";
        internal const string MANUAL_DISCOUNT = "pm_manualdiscount";
        internal const string TAX = "pm_tax";
        internal const string SUBTOTAL = "pm_subtotal";
        internal const string TOTAL_AMOUNT = "pm_totalamount";
        internal const string ProductType = "pm_isproductoverriden";
        internal const string Product = "pm_productid";
        internal const string Name = "pm_name";
        internal const string WriteInProduct = "pm_productdescription";
        internal const string PRICING = "pm_pricing";
        internal const string ExtendedAmount = "pm_extendendamount";
        internal const string TAXRATE = "pm_taxrate";
        internal const string PURCHASEORDER = "pm_purchaseorderid";
    }

    /// <summary>
    /// Logical names on pm_purchaseorder; the Create branch reads discount, pm_totaltax, shipping
    /// and total through these and writes subtotal, total, shipping method, desired ship date and
    /// account.
    /// </summary>
    class PurchaseOrder_Attributes
    {
        internal const string ENTITYNAME = "pm_purchaseorder";

        internal const string ORDERDISCOUNT = "pm_orderdiscount";
        internal const string SALESTAX = "pm_totaltax";
        internal const string SHIPPING = "pm_shipping";
        internal const string SUBTOTAL = "pm_subtotal";
        internal const string TOTALAMOUNT = "pm_totalamount";
        internal const string SHIPPINGMETHOD = "pm_shippingmethod";
        internal const string DESIREDSHIPDATE = "pm_desiredshipdate";
        internal const string Tax = "pm_tax";
        internal const string PURCHASEORDER = "pm_purchaseorderid";
        internal const string Account = "pm_accountid";
    }

    /// <summary>
    /// Logical names on salesorder, read in the Create branch and copied onto the purchase order.
    /// </summary>
    class Order_Attributes
    {
        internal const string ENTITYNAME = "salesorder";
        internal const string SHIPPINGMETHOD = "shippingmethodcode";
        internal const string Account = "pm_account";
        internal const string DELIVERYDATE = "requestdeliveryby";
    }

    /// <summary>
    /// Plug-in for purchase order line items, post-event on create and update and pre-event on
    /// delete (it reads the line being deleted): it recalculates the parent purchase order's
    /// totals from all of its line items.
    /// </summary>
    public class PlineItem : IPlugin
    {
        /// <summary>
        /// Acts only for messages named exactly Create, Delete or Update, compared
        /// case-sensitively. Each branch writes to the parent order only when the line, or for
        /// Update its pre-image, has a non-empty pm_purchaseorderid.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService _crmService = serviceFactory.CreateOrganizationService(context.UserId);
            ITracingService Tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Stops when the call chain is deeper than two, which bounds re-entry when the order
            // updates below start further plug-in runs.
            if (context.Depth > 2)
                return;


            // All columns of the triggering line are read; on Delete the line must still exist at
            // this point for the read to succeed.
            Entity lineItem = _crmService.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet(true));

            if (lineItem != null)
            {
                // Create recomputes from all lines rather than adding the new line's amounts. It
                // is the only branch that applies the order's own tax and copies sales order
                // fields.
                if (context.MessageName.ToString() == "Create")
                {
                    if (lineItem.Attributes.Contains("pm_purchaseorderid"))
                    {
                        Guid purchaseorderid = ((EntityReference)lineItem["pm_purchaseorderid"]).Id;

                        if (purchaseorderid != Guid.Empty)
                        {
                            decimal totalamount = 0;
                            decimal subtotal = 0;
                            // Sums every line of the order, the triggering one included since it
                            // could be read above; a missing or null amount counts as 0.
                            List<Entity> retreivePlineItems = RetrieveMultipleLineItems(purchaseorderid, _crmService, Tracing);
                            foreach (Entity line in retreivePlineItems)
                            {
                                subtotal += line.Attributes.Contains("pm_subtotal") && line.Attributes["pm_subtotal"] != null ? ((Money)line["pm_subtotal"]).Value : 0;
                                totalamount += line.Attributes.Contains("pm_totalamount") && line.Attributes["pm_totalamount"] != null ? ((Money)line["pm_totalamount"]).Value : 0;
                            }

                            Tracing.Trace($"Purchase Order updated");

                            decimal orderDiscount = 0;
                            decimal tax = 0;
                            decimal shipping = 0;
                            decimal totalAmt = 0;
                            // lisubtotal keeps the raw line sum for pm_subtotal, while subtotal is
                            // reused below as the running total.
                            decimal lisubtotal = subtotal;


                            Entity purchaseOrder = _crmService.Retrieve("pm_purchaseorder", purchaseorderid, new ColumnSet(true));
                            // A purchase order without pm_orderid has no sales order to copy from,
                            // so an empty one stands in and only the totals are written.
                            EntityReference orderId = purchaseOrder.GetAttributeValue<EntityReference>("pm_orderid");
                            Entity order = orderId == null ? new Entity(Order_Attributes.ENTITYNAME) : _crmService.Retrieve("salesorder", orderId.Id, new ColumnSet(Order_Attributes.SHIPPINGMETHOD, Order_Attributes.DELIVERYDATE, Order_Attributes.Account, Order_Attributes.Account));

                            if (purchaseOrder != null)
                            {
                                // Each amount falls back to 0 when the column is absent or null,
                                // so an order with none of them gets a total equal to the line
                                // sum.
                                orderDiscount = purchaseOrder.Attributes.Contains(PurchaseOrder_Attributes.ORDERDISCOUNT) && purchaseOrder.Attributes[PurchaseOrder_Attributes.ORDERDISCOUNT] != null ? ((Money)purchaseOrder[PurchaseOrder_Attributes.ORDERDISCOUNT]).Value : 0;
                                tax = purchaseOrder.Attributes.Contains(PurchaseOrder_Attributes.SALESTAX) && purchaseOrder.Attributes[PurchaseOrder_Attributes.SALESTAX] != null ? ((Money)purchaseOrder[PurchaseOrder_Attributes.SALESTAX]).Value : 0;
                                totalAmt = purchaseOrder.Attributes.Contains(PurchaseOrder_Attributes.TOTALAMOUNT) && purchaseOrder.Attributes[PurchaseOrder_Attributes.TOTALAMOUNT] != null ? ((Money)purchaseOrder[PurchaseOrder_Attributes.TOTALAMOUNT]).Value : 0;
                                shipping = purchaseOrder.Attributes.Contains(PurchaseOrder_Attributes.SHIPPING) && purchaseOrder.Attributes[PurchaseOrder_Attributes.SHIPPING] != null ? ((Money)purchaseOrder[PurchaseOrder_Attributes.SHIPPING]).Value : 0;

                                // The discount is applied only when it does not exceed the line
                                // sum, so a larger discount is ignored entirely. For example, line
                                // sum 50 with discount 80, tax 5 and shipping 10 gives 65.
                                if (orderDiscount <= subtotal)
                                    subtotal -= orderDiscount;
                                subtotal = tax + subtotal;
                                subtotal = shipping + subtotal;
                                // Adds tax and shipping to the discounted line sum. For example,
                                // line sum 100, discount 30, tax 5 and shipping 10 gives a total
                                // of 85, while the subtotal written is the line sum of 100.

                                purchaseOrder.Id = purchaseorderid;

                                // The shipping method crosses entities by label. The sales order's
                                // numeric option becomes its user-localized label, and that label
                                // is looked up ignoring case in the purchase order's option set.
                                // When no label matches, getOptionSetValue returns 0 and the
                                // method is left as it was.
                                if (order.Attributes.Contains(Order_Attributes.SHIPPINGMETHOD))
                                {
                                    int DBshipingmethodvalue = ((OptionSetValue)order.Attributes[Order_Attributes.SHIPPINGMETHOD]).Value;
                                    string shipping_method = getOptionSetText(Order_Attributes.ENTITYNAME, Order_Attributes.SHIPPINGMETHOD, DBshipingmethodvalue, _crmService);
                                    int shipping_value = getOptionSetValue(PurchaseOrder_Attributes.ENTITYNAME, PurchaseOrder_Attributes.SHIPPINGMETHOD, shipping_method, _crmService);
                                    purchaseOrder[PurchaseOrder_Attributes.TOTALAMOUNT] = new Money(subtotal);
                                    purchaseOrder[PurchaseOrder_Attributes.SUBTOTAL] = new Money(lisubtotal);
                                    if (shipping_value != 0)
                                    {
                                        purchaseOrder[PurchaseOrder_Attributes.SHIPPINGMETHOD] = new OptionSetValue(shipping_value);
                                    }

                                }
                                else
                                {
                                    purchaseOrder[PurchaseOrder_Attributes.SUBTOTAL] = new Money(lisubtotal);
                                    purchaseOrder[PurchaseOrder_Attributes.TOTALAMOUNT] = new Money(subtotal);
                                }

                                // Delivery date and account are copied only when the sales order
                                // has them, so an order without pm_orderid changes neither.
                                if (order.Attributes.Contains(Order_Attributes.DELIVERYDATE))
                                {
                                    DateTime requestDeliverBy = (DateTime)order.Attributes[Order_Attributes.DELIVERYDATE];
                                    purchaseOrder[PurchaseOrder_Attributes.DESIREDSHIPDATE] = requestDeliverBy;

                                }
                                if (order.Attributes.Contains(Order_Attributes.Account))
                                {
                                    EntityReference orderaccount = (EntityReference)order.Attributes[Order_Attributes.Account];
                                    // A new reference is built from the logical name and id alone.
                                    purchaseOrder[PurchaseOrder_Attributes.Account] = new EntityReference(orderaccount.LogicalName, orderaccount.Id);
                                }

                                // The full retrieved record is sent back, so every column it
                                // carried is written along with the recalculated ones.
                                _crmService.Update(purchaseOrder);
                                Tracing.Trace($"Purchase Order updated");
                            }
                        }
                    }
                }

                if (context.MessageName.ToString() == "Delete")
                {
                    decimal subtotal = 0;
                    decimal totalAmt = 0;
                    if (lineItem.Attributes.Contains("pm_purchaseorderid"))
                    {
                        Guid purchaseorderid = ((EntityReference)lineItem["pm_purchaseorderid"]).Id;

                        if (purchaseorderid != Guid.Empty)
                        {
                            decimal totalamount = 0;
                            decimal lisubtotal = 0;
                            List<Entity> retreivePlineItems = RetrieveMultipleLineItems(purchaseorderid, _crmService, Tracing);
                            foreach (Entity line in retreivePlineItems)
                            {
                                lisubtotal += line.Attributes.Contains("pm_subtotal") && line.Attributes["pm_subtotal"] != null ? ((Money)line["pm_subtotal"]).Value : 0;
                                totalamount += line.Attributes.Contains("pm_totalamount") && line.Attributes["pm_totalamount"] != null ? ((Money)line["pm_totalamount"]).Value : 0;
                            }

                            // Because the deleted line could still be read above, it is among the
                            // summed lines, and subtracting its own amounts leaves the totals of
                            // the others. For example, lines of 40 and 60 with the 60 line deleted
                            // give 100 − 60 = 40.
                            subtotal = lineItem.Attributes.Contains("pm_subtotal") && lineItem.Attributes["pm_subtotal"] != null ? ((Money)lineItem["pm_subtotal"]).Value : 0;
                            totalAmt = lineItem.Attributes.Contains("pm_totalamount") && lineItem.Attributes["pm_totalamount"] != null ? ((Money)lineItem["pm_totalamount"]).Value : 0;

                            lisubtotal -= subtotal;
                            totalamount -= totalAmt;
                            // A fresh entity carries only the two totals, so no other column of
                            // the order is touched; discount, tax and shipping are not reapplied
                            // here.
                            Entity purchaseOrder = new Entity(PurchaseOrder_Attributes.ENTITYNAME);
                            purchaseOrder.Id = purchaseorderid;

                            purchaseOrder["pm_subtotal"] = new Money(lisubtotal);
                            purchaseOrder["pm_totalamount"] = new Money(totalamount);
                            _crmService.Update(purchaseOrder);
                        }
                    }

                }

                if (context.MessageName.ToString() == "Update")
                {
                    // Update needs a pre-entity image registered under the name image; without it,
                    // or without an order reference in it, nothing is recalculated. The order id
                    // comes from the pre-image, so it is the order the line belonged to before the
                    // update.
                    if (context.PreEntityImages.Contains("image"))
                    {
                        Entity image = context.PreEntityImages["image"];
                        if (image.Attributes.Contains("pm_purchaseorderid"))
                        {
                            Guid purchaseorderid = ((EntityReference)image["pm_purchaseorderid"]).Id;
                            if (purchaseorderid != Guid.Empty)
                            {

                                decimal totalamount = 0;
                                decimal lisubTotal = 0;
                                List<Entity> retreivePlineItems = RetrieveMultipleLineItems(purchaseorderid, _crmService, Tracing);
                                foreach (Entity line in retreivePlineItems)
                                {
                                    totalamount += line.Attributes.Contains("pm_totalamount") && line.Attributes["pm_totalamount"] != null ? ((Money)line["pm_totalamount"]).Value : 0;
                                    lisubTotal += line.Attributes.Contains("pm_subtotal") && line.Attributes["pm_subtotal"] != null ? ((Money)line["pm_subtotal"]).Value : 0;

                                }

                                // First write: raw line sums only, made before discount and
                                // shipping are read.
                                Entity purchaseOrder = new Entity(PurchaseOrder_Attributes.ENTITYNAME);
                                purchaseOrder.Id = purchaseorderid;

                                purchaseOrder["pm_subtotal"] = new Money(lisubTotal);
                                purchaseOrder["pm_totalamount"] = new Money(totalamount);
                                _crmService.Update(purchaseOrder);
                                Tracing.Trace($"Purchase Order updated");

                                decimal orderDiscount = 0;
                                decimal tax = 0;
                                decimal shipping = 0;






                                // The order is re-read after the first write, so its
                                // pm_totalamount already holds the raw line total. The adjusted
                                // value below starts from the local sum, not from that column.
                                Entity poForDiscount = _crmService.Retrieve("pm_purchaseorder", purchaseorderid, new ColumnSet(true));
                                if (poForDiscount != null)
                                {
                                    orderDiscount = poForDiscount.Attributes.Contains("pm_orderdiscount") && poForDiscount.Attributes["pm_orderdiscount"] != null ? ((Money)poForDiscount["pm_orderdiscount"]).Value : 0;
                                    shipping = poForDiscount.Attributes.Contains("pm_shipping") && poForDiscount.Attributes["pm_shipping"] != null ? ((Money)poForDiscount["pm_shipping"]).Value : 0;
                                    // The total becomes line total plus shipping minus discount,
                                    // with tax still 0 in this branch. For example, totals 100,
                                    // shipping 10 and discount 30 give 80. The conditional
                                    // subtraction changes only lisubTotal.
                                    if (orderDiscount <= lisubTotal)
                                        lisubTotal -= orderDiscount;
                                    totalamount = tax + totalamount;
                                    totalamount = shipping + totalamount;
                                    totalamount = totalamount - orderDiscount;

                                    poForDiscount.Id = purchaseorderid;


                                    // Second write sends the whole re-read record with the
                                    // adjusted total.
                                    poForDiscount["pm_totalamount"] = new Money(totalamount);
                                    _crmService.Update(poForDiscount);
                                    Tracing.Trace($"Purchase Order updated");


                                }
                            }
                        }
                    }

                }
            }

        }

        /// <summary>
        /// Fetches all columns of every line item whose pm_purchaseorderid equals the given id
        /// through one RetrieveMultiple request. An empty or missing result gives an empty list,
        /// never null.
        /// </summary>
        private List<Entity> RetrieveMultipleLineItems(Guid purchaseorderid, IOrganizationService _crmService, ITracingService Tracing)
        {
            var query = new QueryExpression(PLineItemEntity_Attributes.ENTITYNAME)
            {
                ColumnSet = new ColumnSet(true),
            };
            var _productCondition = new ConditionExpression(PLineItemEntity_Attributes.PURCHASEORDER, ConditionOperator.Equal, purchaseorderid);
            var _productFilter = new FilterExpression();
            _productFilter.AddCondition(_productCondition);
            query.Criteria = _productFilter;

            RetrieveMultipleRequest retrieveMultipleRequest = new RetrieveMultipleRequest()
            {
                Query = query,
            };

            RetrieveMultipleResponse retrieved = (RetrieveMultipleResponse)_crmService.Execute(retrieveMultipleRequest);
            List<Entity> entities = new List<Entity>();
            // Copies into a new List so callers get a List<Entity> rather than the response's
            // collection.
            if (retrieved != null && retrieved.EntityCollection.Entities != null && retrieved.EntityCollection.Entities.Count != 0)
            {
                foreach (Entity entity in retrieved.EntityCollection.Entities)
                {
                    entities.Add(entity);
                }
            }
            return entities;
        }


        /// <summary>
        /// Reads the attribute metadata, including unpublished changes, and returns the
        /// user-localized label of the option with the given value, or an empty string when none
        /// matches. The cast assumes the attribute is a picklist.
        /// </summary>
        public static string getOptionSetText(string entityName, string attributeName, int optionsetValue, IOrganizationService _crmService)
        {

            string retVal = "";
            RetrieveAttributeRequest retrieveAttributeRequest = new RetrieveAttributeRequest();

            retrieveAttributeRequest.EntityLogicalName = entityName;
            retrieveAttributeRequest.LogicalName = attributeName;
            retrieveAttributeRequest.RetrieveAsIfPublished = true;

            RetrieveAttributeResponse retrieveAttributeResponse = (RetrieveAttributeResponse)_crmService.Execute(retrieveAttributeRequest);

            PicklistAttributeMetadata retrievedPicklistAttributeMetadata = (PicklistAttributeMetadata)
              retrieveAttributeResponse.AttributeMetadata;

            OptionSetMetadata optionsetMetadata = retrievedPicklistAttributeMetadata.OptionSet;

            foreach (OptionMetadata omd in optionsetMetadata.Options)
            {
                if (omd.Value == optionsetValue)
                {
                    retVal = omd.Label.UserLocalizedLabel.Label.ToString();
                    return retVal;
                }

            }

            return retVal;
        }

        /// <summary>
        /// Inverse of getOptionSetText: scans the options for a label equal to the text after
        /// ToLower on both sides and returns its value. It returns 0 when no label matches, which
        /// the Create branch reads as no match.
        /// </summary>
        public static int getOptionSetValue(string entityName, string attributeName, string optionsetText, IOrganizationService _crmService)
        {

            int retVal = 0;
            RetrieveAttributeRequest retrieveAttributeRequest = new RetrieveAttributeRequest();

            retrieveAttributeRequest.EntityLogicalName = entityName;
            retrieveAttributeRequest.LogicalName = attributeName;
            retrieveAttributeRequest.RetrieveAsIfPublished = true;

            RetrieveAttributeResponse retrieveAttributeResponse = (RetrieveAttributeResponse)_crmService.Execute(retrieveAttributeRequest);

            PicklistAttributeMetadata retrievedPicklistAttributeMetadata = (PicklistAttributeMetadata)
              retrieveAttributeResponse.AttributeMetadata;

            OptionSetMetadata optionsetMetadata = retrievedPicklistAttributeMetadata.OptionSet;

            foreach (OptionMetadata omd in optionsetMetadata.Options)
            {
                if (omd.Label.UserLocalizedLabel.Label.ToLower() == optionsetText.ToLower())
                {
                    retVal = omd.Value.Value;
                    return retVal;
                }

            }


            return retVal;
        }

    }
}
