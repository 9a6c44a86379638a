/*
 * Recalculates a purchase order line item's amounts while an Update of pm_purchaseorderlineitem is
 * processed. Each of quantity, pm_extendendamount and tax rate comes from the incoming Target when
 * the update carries it, and otherwise from the stored record read with all columns. The merged
 * values give subtotal, tax amount and total. These are set on the Target entity itself rather
 * than saved through a separate service call.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Discovery;
using System.Diagnostics;

namespace PurchaseOrderLineItem
{
    public class PlineItem_PreOperation : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            // The organization service acts as the calling user, so the Retrieve below runs with
            // that user's access.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService _crmService = serviceFactory.CreateOrganizationService(context.UserId);
            ITracingService Tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            Entity target = null;
            Entity oldTarget = null;
            // All inputs start at zero, so an attribute missing from both Target and the stored
            // record adds nothing; a missing cost or quantity gives a subtotal of 0.
            decimal qty = 0;
            decimal tax = 0;
            decimal cost = 0;
            decimal subtotal = 0;
            decimal taxAmt = 0;
            decimal totalAmt = 0;

            Tracing.Trace("context has retrieved");
            // Only Update is handled, compared in lower case; any other message leaves the Target
            // untouched.
            if (context.MessageName.ToLower() == "update")
            {
                Tracing.Trace("message is update");
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity && context.PrimaryEntityName.ToLower() == "pm_purchaseorderlineitem")
                {
                    Tracing.Trace("target is poline");
                    target = (Entity)context.InputParameters["Target"];

                    // Target holds only the attributes being changed, so the stored record
                    // supplies every value the update does not carry.
                    oldTarget = _crmService.Retrieve(target.LogicalName, target.Id, new ColumnSet(true));

                    if (target.Contains("pm_quantity"))
                    {
                        if (target["pm_quantity"] != null && (decimal)target["pm_quantity"] != 0)
                        {
                            qty = (decimal)target["pm_quantity"];
                            Tracing.Trace($"changed quantity:{qty}");
                        }
                        else
                        {
                            // A quantity cleared or set to zero is replaced by 1 on the Target
                            // itself, so the saved line keeps quantity 1 and the amounts are
                            // computed for one unit.
                            Tracing.Trace("changed quantity is null or zero");
                            target["pm_quantity"] = 1m;
                            qty = 1;
                        }


                    }
                    else
                    {
                        if (oldTarget.Contains("pm_quantity"))
                        {
                            qty = (decimal)oldTarget["pm_quantity"];
                            Tracing.Trace($"old quantity:{qty}");
                        }
                    }

                    // A change to a null or zero amount leaves cost at 0, with no fallback to the
                    // stored value, so the subtotal becomes 0.
                    if (target.Contains("pm_extendendamount"))
                    {
                        if (target["pm_extendendamount"] != null && ((Money)target["pm_extendendamount"]).Value != 0)
                        {
                            cost = ((Money)target["pm_extendendamount"]).Value;
                            Tracing.Trace($"changed cost:{cost}");
                        }


                    }
                    else
                    {
                        if (oldTarget.Contains("pm_extendendamount"))
                        {
                            cost = ((Money)oldTarget["pm_extendendamount"]).Value;
                            Tracing.Trace($"old cost:{cost}");
                        }


                    }

                    // The rate is a percentage; a null rate in the update gives 0.
                    if (target.Contains("pm_taxrate"))
                    {
                        if (target["pm_taxrate"] != null)
                        {
                            tax = (decimal)target["pm_taxrate"];
                            Tracing.Trace($"changed tax:{tax}");
                        }


                    }
                    else
                    {
                        if (oldTarget.Contains("pm_taxrate"))
                        {
                            tax = (decimal)oldTarget["pm_taxrate"];
                            Tracing.Trace($"old tax:{tax}");
                        }


                    }


                    // Example: quantity 3, pm_extendendamount 20 and rate 10 give subtotal 60, tax
                    // 60 × 10 / 100 = 6 and total 66. Subtotal and tax are written even when 0, so
                    // earlier amounts are overwritten.
                    if (cost != 0)
                        subtotal = cost * qty;
                    Tracing.Trace($"subtotal:{subtotal}");
                    target["pm_subtotal"] = new Money(subtotal);
                    if (tax != 0)
                        taxAmt = subtotal * (tax / 100);
                    Tracing.Trace($"taxAmt:{taxAmt}");
                    target["pm_tax"] = new Money(taxAmt);
                    totalAmt = subtotal + taxAmt;
                    Tracing.Trace($"total Amt:{totalAmt}");
                    target["pm_totalamount"] = new Money(totalAmt);
                }
            }
        }
    }
}
