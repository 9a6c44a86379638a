/*
 * Keeps a purchase order's total tax, total amount and subtotal in step with its line items when a
 * pm_purchaseorderlineitem is created, updated or deleted. Execute picks a branch from the message
 * name and gets a line record that carries the order reference: a fresh Retrieve for create and
 * update, the pre-image for delete. It then calls RetrieveSumofAllPOLTaxes to add up every line of
 * that order. For update and delete it adjusts those sums by the line's old and new values, and
 * updateTotalTax_PO writes the three figures onto the order.
 */
namespace PoSalesTax_PurchaseManager
{
    /// <summary>
    /// The class has no fields, so each Execute call works only from the context and services the
    /// platform hands it.
    /// </summary>
    public class PoSalesTax : Microsoft.Xrm.Sdk.IPlugin
    {
        public void Execute(System.IServiceProvider serviceprovider)
        {
            Microsoft.Xrm.Sdk.Entity Entity;
            Microsoft.Xrm.Sdk.Entity PoLineitem = null;
            // These are order-wide sums shared by the branches; RetrieveSumofAllPOLTaxes returns
            // the tax sum and fills the amount and subtotal through its out parameters.
            decimal POLTOTALTAX = 0;
            decimal POLTOTALAMT = 0;
            decimal POLSUBTOTAL = 0;
            Microsoft.Xrm.Sdk.IPluginExecutionContext Context = (Microsoft.Xrm.Sdk.IPluginExecutionContext)serviceprovider.GetService(typeof(Microsoft.Xrm.Sdk.IPluginExecutionContext));
            Microsoft.Xrm.Sdk.IOrganizationServiceFactory factory = (Microsoft.Xrm.Sdk.IOrganizationServiceFactory)serviceprovider.GetService(typeof(Microsoft.Xrm.Sdk.IOrganizationServiceFactory));
            // The service acts as Context.UserId, so the reads and the order update run with the
            // calling user's permissions.
            Microsoft.Xrm.Sdk.IOrganizationService Service = factory.CreateOrganizationService(Context.UserId);
            Microsoft.Xrm.Sdk.ITracingService Trace = (Microsoft.Xrm.Sdk.ITracingService)serviceprovider.GetService(typeof(Microsoft.Xrm.Sdk.ITracingService));

            try
            {
                // The create path runs only when Target is a full Entity of the line item type;
                // any other message, or a create on another entity, falls through to update and
                // delete checks that then do nothing.
                if ((Context.MessageName.ToLower() == "create") && Context.InputParameters.Contains("Target") && Context.InputParameters["Target"] is Microsoft.Xrm.Sdk.Entity && (Context.PrimaryEntityName.ToLower() == "pm_purchaseorderlineitem"))
                {

                    PoLineitem = (Context.InputParameters["Target"]) as Microsoft.Xrm.Sdk.Entity;
                    // The saved line is re-read rather than trusting Target, so the order
                    // reference comes from storage; a line with no order makes the lookup of
                    // pm_purchaseorderid fail.
                    Entity = Service.Retrieve(PoLineitem.LogicalName, PoLineitem.Id, new Microsoft.Xrm.Sdk.Query.ColumnSet(new string[] { "pm_tax", "pm_purchaseorderid", "pm_totalamount", "pm_subtotal" }));
                    // The sum is written without adjustment, so the new line is counted only if
                    // the query already sees it as saved.
                    POLTOTALTAX = RetrieveSumofAllPOLTaxes(Entity, Service, out POLTOTALAMT, out POLSUBTOTAL);
                    Trace.Trace("Sum of all polines:" + POLTOTALTAX);
                    updateTotalTax_PO(POLTOTALTAX, POLTOTALAMT, POLSUBTOTAL, Service, Entity["pm_purchaseorderid"]);
                    Trace.Trace("new tax updated");
                }
                else
                {
                    if ((Context.MessageName.ToLower() == "update"))
                    {
                        decimal newTax = 0;
                        decimal newTotAmt = 0;
                        decimal newSubTotal = 0;


                        decimal polnewtax = 0;
                        decimal polnewtotalamt = 0;
                        decimal polnewsubtotal = 0;
                        Trace.Trace("in update message");
                        // An update Target carries only the changed attributes, which is why the
                        // stored values are fetched separately below.
                        if ((Context.InputParameters.Contains("Target") && Context.InputParameters["Target"] is Microsoft.Xrm.Sdk.Entity) && Context.PrimaryEntityName.ToLower() == "pm_purchaseorderlineitem")
                        {
                            PoLineitem = Context.InputParameters["Target"] as Microsoft.Xrm.Sdk.Entity;

                            // Work happens only when pm_tax is in Target; an update that changes
                            // just the total amount or subtotal leaves the order totals as they
                            // were.
                            if (PoLineitem.Contains("pm_tax"))
                            {
                                decimal OldTax = 0;
                                decimal OldTotAmt = 0;
                                decimal OldSubTotal = 0;
                                Trace.Trace("in po line has tax");
                                Trace.Trace("tax not null");
                                // A pm_tax sent as null keeps newTax at 0, so the line's tax
                                // counts as cleared.
                                if (PoLineitem.Contains("pm_tax") && PoLineitem["pm_tax"] != null)
                                    newTax = ((Microsoft.Xrm.Sdk.Money)PoLineitem["pm_tax"]).Value;
                                if (PoLineitem.Contains("pm_totalamount") && PoLineitem["pm_totalamount"] != null)
                                    newTotAmt = ((Microsoft.Xrm.Sdk.Money)PoLineitem["pm_totalamount"]).Value;
                                if (PoLineitem.Contains("pm_subtotal") && PoLineitem["pm_subtotal"] != null)
                                    newSubTotal = ((Microsoft.Xrm.Sdk.Money)PoLineitem["pm_subtotal"]).Value;
                                // The values read here are treated as the line's old values; the
                                // adjustment below assumes the query counts these and not the
                                // incoming ones.
                                Entity = Service.Retrieve(PoLineitem.LogicalName, PoLineitem.Id, new Microsoft.Xrm.Sdk.Query.ColumnSet(new string[] { "pm_tax", "pm_purchaseorderid", "pm_totalamount", "pm_subtotal" }));
                                if ((Entity.Contains("pm_tax") && Entity["pm_tax"] != null))

                                    OldTax = ((Microsoft.Xrm.Sdk.Money)Entity["pm_tax"]).Value;
                                else
                                {
                                    OldTax = 0;
                                }

                                if ((Entity.Contains("pm_totalamount") && Entity["pm_totalamount"] != null))
                                    OldTotAmt = ((Microsoft.Xrm.Sdk.Money)Entity["pm_totalamount"]).Value;
                                else
                                {
                                    OldTotAmt = 0;
                                }
                                if ((Entity.Contains("pm_subtotal") && Entity["pm_subtotal"] != null))
                                    OldSubTotal = ((Microsoft.Xrm.Sdk.Money)Entity["pm_subtotal"]).Value;
                                else
                                {
                                    OldSubTotal = 0;
                                }


                                Trace.Trace("old tax:" + OldTax);

                                POLTOTALTAX = RetrieveSumofAllPOLTaxes(Entity, Service, out POLTOTALAMT, out POLSUBTOTAL);

                                Trace.Trace("Sum of all polines:" + POLTOTALTAX);

                                // Swaps the line's old tax for the new one in the order sum, for
                                // example lines summing to 100 with this line stored at 10 and
                                // sent as 15 give 100 - 10 + 15 = 105.
                                polnewtax = POLTOTALTAX - OldTax + newTax;
                               
                                // Same swap for total amount and subtotal. A value not sent in
                                // Target is unchanged, so the stored one stays in the sum.
                                polnewtotalamt = POLTOTALAMT - OldTotAmt + (PoLineitem.Contains("pm_totalamount") ? newTotAmt : OldTotAmt);
                                polnewsubtotal = POLSUBTOTAL - OldSubTotal + (PoLineitem.Contains("pm_subtotal") ? newSubTotal : OldSubTotal);

                                Trace.Trace("changed tax:" + polnewtax);
                                // Entity is the retrieved record, so the order reference comes
                                // from storage even when Target does not carry it.
                                updateTotalTax_PO(polnewtax, polnewtotalamt, polnewsubtotal, Service, Entity["pm_purchaseorderid"]);
                                Trace.Trace("new tax updated");
                            }
                        }
                    }
                    else
                    {
                        if (Context.MessageName.ToLower() == "delete")
                        {
                            decimal OldTax = 0;
                            decimal CurTax = 0;
                            decimal OldTotAmt = 0;
                            decimal CurTotAmt = 0;
                            decimal CurSubTotal = 0;
                            decimal OldSubtotal = 0;
                            // A delete sends an EntityReference instead of an Entity, so the
                            // line's values must come from a pre-entity image.
                            if ((Context.InputParameters.Contains("Target") && Context.InputParameters["Target"] is Microsoft.Xrm.Sdk.EntityReference) && Context.PrimaryEntityName.ToLower() == "pm_purchaseorderlineitem")
                            {

                                // Takes whichever pre-image comes first; with no image registered
                                // First throws, and the image must hold pm_purchaseorderid because
                                // the sum and the update read it.
                                Entity = System.Linq.Enumerable.First(Context.PreEntityImages.Values);
                                Trace.Trace("poline from img");
                                if (Entity.Contains("pm_tax") && Entity["pm_tax"] != null)
                                    OldTax = ((Microsoft.Xrm.Sdk.Money)Entity["pm_tax"]).Value;
                                if (Entity.Contains("pm_totalamount") && Entity["pm_totalamount"] != null)
                                    OldTotAmt = ((Microsoft.Xrm.Sdk.Money)Entity["pm_totalamount"]).Value;
                                if (Entity.Contains("pm_subtotal") && Entity["pm_subtotal"] != null)
                                    OldSubtotal = ((Microsoft.Xrm.Sdk.Money)Entity["pm_subtotal"]).Value;
                                Trace.Trace("old tax:" + OldTax);
                                POLTOTALTAX = RetrieveSumofAllPOLTaxes(Entity, Service, out POLTOTALAMT, out POLSUBTOTAL);

                                Trace.Trace("Sum of all polines:" + POLTOTALTAX);


                                // Subtracts the removed line from the order sum, but a zero sum
                                // stays zero instead of going negative: sum 0 with old tax 5 gives
                                // 0, while sum 30 with old tax 5 gives 25.
                                if (POLTOTALTAX != 0)
                                {
                                    CurTax = POLTOTALTAX - OldTax;
                                }
                                else if (POLTOTALTAX == 0)
                                {
                                    CurTax = 0;

                                }
                                // Total amount and subtotal follow the same rule, each checked
                                // against its own sum only.
                                if (POLTOTALAMT != 0)
                                {
                                    CurTotAmt = POLTOTALAMT - OldTotAmt;
                                }
                                else
                                {
                                    CurTotAmt = 0;
                                }
                                if (POLSUBTOTAL != 0)
                                {
                                    CurSubTotal = POLSUBTOTAL - OldSubtotal;
                                }
                                else
                                {
                                    CurSubTotal = 0;
                                }
                                Trace.Trace("changed tax:" + CurTax);
                                updateTotalTax_PO(CurTax, CurTotAmt, CurSubTotal, Service, Entity["pm_purchaseorderid"]);
                                Trace.Trace("new tax updated ");
                            }
                        }
                    }
                }

            }
            catch (Microsoft.Xrm.Sdk.InvalidPluginExecutionException ex)
            {
                // Rewrapping keeps only the message text, so callers see a plugin error without
                // the original exception type or stack.
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(ex.Message);
            }
            catch (System.Exception ex)
            {
                // Any other exception, such as a failed cast or a missing attribute, becomes an
                // InvalidPluginExecutionException the same way.
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(ex.Message);
            }
        }


        /// <summary>
        /// Adds up pm_tax, pm_totalamount and pm_subtotal over every line item whose
        /// pm_purchaseorderid matches the order on poLineItem. Missing or null values add nothing,
        /// so lines with tax 10, null and 5 give 15.
        /// </summary>
        private decimal RetrieveSumofAllPOLTaxes(Microsoft.Xrm.Sdk.Entity poLineItem, Microsoft.Xrm.Sdk.IOrganizationService service, out decimal SumofTotal, out decimal sumSubTotal)
        {
            decimal POLTOTALTAX = 0;
            decimal POLTOTALAMT = 0;
            decimal POLSUBTOTAL = 0;
            int fetchCount = 5000;
            int pageNumber = 1;
            // Define a query expression to retrieve the line items of the purchase order.
            Microsoft.Xrm.Sdk.Query.QueryExpression query = new Microsoft.Xrm.Sdk.Query.QueryExpression("pm_purchaseorderlineitem");

            query.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet(new string[] { "pm_tax", "pm_totalamount", "pm_subtotal" });
            // poLineItem must hold pm_purchaseorderid as an EntityReference; otherwise the lookup
            // or cast throws and is rewrapped below.
            Microsoft.Xrm.Sdk.Query.ConditionExpression condition = new Microsoft.Xrm.Sdk.Query.ConditionExpression("pm_purchaseorderid", Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, ((Microsoft.Xrm.Sdk.EntityReference)poLineItem["pm_purchaseorderid"]).Id);
            Microsoft.Xrm.Sdk.Query.FilterExpression filter = new Microsoft.Xrm.Sdk.Query.FilterExpression();
            filter.AddCondition(condition);

            query.Criteria = filter;

            // Build fetch request and obtain results.
            Microsoft.Xrm.Sdk.Messages.RetrieveMultipleRequest fetchRequest = new Microsoft.Xrm.Sdk.Messages.RetrieveMultipleRequest();
            // Paging starts at page 1 with no cookie and takes up to 5000 rows per request.
            query.PageInfo = new Microsoft.Xrm.Sdk.Query.PagingInfo();
            query.PageInfo.Count = fetchCount;
            query.PageInfo.PageNumber = pageNumber;
            query.PageInfo.PagingCookie = null;


            try
            {
                // Each pass fetches one page; the only normal exit is the return once MoreRecords
                // is false, and the out values are set only there.
                while (true)
                {
                    // Retrieve the page.
                    fetchRequest.Query = query;
                    // fetchRequest is reused and its Query is the same object whose PageInfo is
                    // advanced below, so each pass asks for the next page.
                    Microsoft.Xrm.Sdk.Messages.RetrieveMultipleResponse response = (Microsoft.Xrm.Sdk.Messages.RetrieveMultipleResponse)service.Execute(fetchRequest);
                    if (response.EntityCollection.Entities.Count > 0)
                    {
                        foreach (Microsoft.Xrm.Sdk.Entity line in response.EntityCollection.Entities)
                        {
                            if (line.Contains("pm_tax") && line["pm_tax"] != null)
                                POLTOTALTAX += ((Microsoft.Xrm.Sdk.Money)line["pm_tax"]).Value;
                            if (line.Contains("pm_totalamount") && line["pm_totalamount"] != null)
                                POLTOTALAMT += ((Microsoft.Xrm.Sdk.Money)line["pm_totalamount"]).Value;
                            if (line.Contains("pm_subtotal") && line["pm_subtotal"] != null)
                                POLSUBTOTAL += ((Microsoft.Xrm.Sdk.Money)line["pm_subtotal"]).Value;
                        }
                    }
                    // Check for more records.
                    if (response.EntityCollection.MoreRecords)
                    {
                        // Increment the page number to retrieve the next page.
                        query.PageInfo.PageNumber++;
                        // Set the paging cookie to the paging cookie returned from current results.
                        query.PageInfo.PagingCookie = response.EntityCollection.PagingCookie;
                    }
                    else
                    {
                        SumofTotal = POLTOTALAMT;
                        sumSubTotal = POLSUBTOTAL;
                        return POLTOTALTAX;
                    }
                }
            }
            catch (Microsoft.Xrm.Sdk.InvalidPluginExecutionException ex)
            {
                // This uses the same rewrap as Execute, which catches the result and wraps it once
                // more with the same message.
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(ex.Message);
            }
            catch (System.Exception ex)
            {
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(ex.Message);
            }
        }


        /// <summary>
        /// Overwrites the three order totals with the given values. purchaseorderid must be an
        /// EntityReference to the order; any other type throws an InvalidCastException, which is
        /// rethrown as InvalidPluginExecutionException.
        /// </summary>
        private void updateTotalTax_PO(decimal SumofTax, decimal SumofTotal, decimal sumofSubTotal, Microsoft.Xrm.Sdk.IOrganizationService service, object purchaseorderid)
        {
            try
            {
                // Builds a bare entity holding only the id and the three totals, so the Update
                // call writes just those columns on the order.
                Microsoft.Xrm.Sdk.Entity PO = new Microsoft.Xrm.Sdk.Entity(((Microsoft.Xrm.Sdk.EntityReference)purchaseorderid).LogicalName);
                PO.Id = ((Microsoft.Xrm.Sdk.EntityReference)purchaseorderid).Id;
                PO["pm_totaltax"] = new Microsoft.Xrm.Sdk.Money(SumofTax);
                PO["pm_totalamount"] = new Microsoft.Xrm.Sdk.Money(SumofTotal);
                PO["pm_subtotal"] = new Microsoft.Xrm.Sdk.Money(sumofSubTotal);
                // The call overwrites rather than adds, so the values passed in must already be
                // the complete order totals.
                service.Update(PO);
            }
            catch (Microsoft.Xrm.Sdk.InvalidPluginExecutionException ex)
            {
                // Failures from the update surface to Execute as InvalidPluginExecutionException
                // carrying only the message.
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(ex.Message);
            }
            catch (System.Exception ex)
            {
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(ex.Message);
            }
        }

    }


}
