/*
 * A Dataverse plugin copies the purchase order's pm_tax value onto each related
 * pm_purchaseorderlineitem record as pm_taxrate. When a post-image named "Discount" is registered,
 * it also recomputes the order's pm_totalamount from the line items plus shipping minus order
 * discount. Line items are fetched through RetrieveMultipleLineItems twice: once to write tax
 * rates, and again afterwards so the sums read the records as they stand after those updates. The
 * Target entity is updated last, carrying the attributes it arrived with plus any new total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;



namespace PurchaseOrderLineItem
{
    public class UpdatePO_onlines : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService _crmService = serviceFactory.CreateOrganizationService(context.UserId);
            ITracingService Tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Depth above 1 means another plugin or workflow operation triggered this run,
            // including the updates this code itself issues, so returning here stops re-entry.
            if (context.Depth > 1)
            {
                return;
            }
            // The InputParameters collection contains all the data passed in the message request.
            Entity Purchaseorder = context.InputParameters["Target"] as Entity;

            // Missing or null attributes fall back to zero; pm_tax is read as a plain decimal,
            // while shipping and discount are Money values unwrapped to decimal.
            decimal newTaxRate = Purchaseorder.Attributes.Contains("pm_tax") && Purchaseorder.Attributes["pm_tax"]!=null ? (decimal)Purchaseorder.Attributes["pm_tax"] : 0m;
            decimal newShippingCost = Purchaseorder.Attributes.Contains("pm_shipping") && Purchaseorder.Attributes["pm_shipping"]!=null ? ((Money)Purchaseorder.Attributes["pm_shipping"]).Value : 0m;
            decimal newOrderDiscount = Purchaseorder.Attributes.Contains("pm_orderdiscount") && Purchaseorder.Attributes["pm_orderdiscount"]!=null ? ((Money)Purchaseorder.Attributes["pm_orderdiscount"]).Value : 0m;

            // Query related Line Items
            List<Entity> lineItems = RetrieveMultipleLineItems(Purchaseorder.Id, _crmService, Tracing);
            foreach (var lineItem in lineItems)
            {
                // Retrieval omits null columns, so a line item without a stored rate lands in the
                // else branch.
                if (lineItem.Attributes.Contains("pm_taxrate"))
                {
                    // Existing rates change only when the Target carries pm_tax, so an update that
                    // leaves tax untouched keeps them; a pm_tax present but null writes zero.
                    if (Purchaseorder.Attributes.Contains("pm_tax"))
                    {
                        // A fresh entity holding only the Id and one attribute makes Update write
                        // just that column.
                        Entity updatedLineItem = new Entity("pm_purchaseorderlineitem");
                        updatedLineItem.Id = lineItem.Id;
                        updatedLineItem.Attributes["pm_taxrate"] = newTaxRate;
                        _crmService.Update(updatedLineItem);
                    }
                    
                }
                else
                {
                    // Line items with no rate always receive newTaxRate, which is zero when the
                    // Target lacks pm_tax.
                    Entity updatedLineItem = new Entity("pm_purchaseorderlineitem");
                    updatedLineItem.Id = lineItem.Id;
                    updatedLineItem.Attributes.Add("pm_taxrate", newTaxRate);
                    _crmService.Update(updatedLineItem);
                }
            }

            // The post-image gives the saved shipping and discount, since an update's Target may
            // hold only changed fields.
            if (context.PostEntityImages.Contains("Discount"))
            {
                lineItems = RetrieveMultipleLineItems(Purchaseorder.Id, _crmService, Tracing);
                decimal lineItemTotalAmount_Calc = 0m;
                decimal lineItemSubTotal = 0m;
                decimal ItemsTotalAfterDiscount = 0m;

                Entity _EntityImage = context.PostEntityImages["Discount"];
                newShippingCost = _EntityImage.Attributes.Contains("pm_shipping") && _EntityImage.Attributes["pm_shipping"]!=null ? ((Money)_EntityImage.Attributes["pm_shipping"]).Value : 0m;
                newOrderDiscount = _EntityImage.Attributes.Contains("pm_orderdiscount") && _EntityImage.Attributes["pm_orderdiscount"]!=null ? ((Money)_EntityImage.Attributes["pm_orderdiscount"]).Value : 0m;

                foreach (var lineItem in lineItems)
                {
                    // Missing amounts count as zero.
                    lineItemSubTotal += (lineItem.Attributes.Contains("pm_subtotal") ? ((Money)lineItem["pm_subtotal"]).Value : 0m);
                    lineItemTotalAmount_Calc += (lineItem.Attributes.Contains("pm_totalamount") ? ((Money)lineItem["pm_totalamount"]).Value : 0m);
                }


                // Example: line totals 100 and 50, shipping 10 and discount 15 give 145.
                ItemsTotalAfterDiscount = lineItemTotalAmount_Calc + newShippingCost - newOrderDiscount;
                Purchaseorder.Attributes["pm_totalamount"] = new Money(ItemsTotalAfterDiscount);
            }
            // This runs even without the image, writing back the Target's own attributes.
            _crmService.Update(Purchaseorder);

        }

        /// <summary>
        /// Returns every column of each line item whose pm_purchaseorderid equals the given id,
        /// from a single RetrieveMultiple request.
        /// </summary>
        private List<Entity> RetrieveMultipleLineItems(Guid purchaseorderid, IOrganizationService _crmService, ITracingService Tracing)
        {
            QueryExpression _queryExpression = new QueryExpression("pm_purchaseorderlineitem");
            _queryExpression.ColumnSet = new ColumnSet(true);

            ConditionExpression condition = new ConditionExpression()
            {
                AttributeName = "pm_purchaseorderid",
                Operator = ConditionOperator.Equal,
                Values = { purchaseorderid }
            };

            FilterExpression filterExpression = new FilterExpression();
            filterExpression.AddCondition(condition);

            _queryExpression.Criteria = filterExpression;

            RetrieveMultipleRequest _retrieveMultipleRequest = new RetrieveMultipleRequest();
            _retrieveMultipleRequest.Query = _queryExpression;
            RetrieveMultipleResponse _retrieveMultipleResponse = (RetrieveMultipleResponse)_crmService.Execute(_retrieveMultipleRequest);
            List<Entity> _lstLineItems = new List<Entity>();

            // A null response or zero rows yields an empty list, so callers' loops simply do
            // nothing.
            if (_retrieveMultipleResponse != null && _retrieveMultipleResponse.EntityCollection.Entities != null && _retrieveMultipleResponse.EntityCollection.Entities.Count > 0)
            {
                foreach (var item in _retrieveMultipleResponse.EntityCollection.Entities)
                {
                    _lstLineItems.Add(item);
                }
            }

            return _lstLineItems;
        }

    }
}
