/*
 * Assigns sequential numbers to records in a Dynamics plugin by keeping one pm_autonumber counter
 * row per entity logical name. Execute takes the Target entity and finds its counter through
 * GetAllAutoNumbers. If there is no counter, it creates one that starts at 1. If there is one,
 * UpdateEntity locks the counter, rereads it, builds the number and saves the advanced counter.
 * GetUniqueNumber pads the number, and for purchase orders the result is written as prefix,
 * separator and number into the target's own attribute collection.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace AutoNumber
{
    public class AutoNumber : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            string entityName;
            string pre;

            // The organization service runs as context.UserId, so counter reads and writes use the
            // triggering user's privileges.
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(context.UserId);
            try
            {
                // Calls nested more than two levels deep return without numbering, which stops
                // this plugin's own updates from re-entering it without limit.
                if (context.Depth > 2)
                    return;

                if (context.InputParameters.Contains("Target") &&
                    context.InputParameters["Target"] is Entity)
                {
                    Entity entity = context.InputParameters["Target"] as Entity;
                    entityName = entity.LogicalName;
                    // GetPrifix gives a prefix only for pm_purchaseorder; for every other entity
                    // pre is null.
                    pre = GetPrifix(entityName, service);
                    string attribute = string.Empty;

                    // Only purchase orders get a target attribute; for other entities the counter
                    // still advances, but no field is written.
                    if (entityName == "pm_purchaseorder")
                        attribute = "pm_purchaseordernumber";

                    DataCollection<Entity> AutoNumbers = GetAllAutoNumbers(service, entityName);
                    // GetAllAutoNumbers returns null rather than an empty collection when no
                    // counter row exists, so this branch handles the first record of an entity.
                    if (AutoNumbers == null)
                    {
                        Entity Auto = new Entity();
                        Auto.LogicalName = "pm_autonumber";
                        Auto.Attributes["pm_entityname"] = entityName;
                        Auto.Attributes["pm_name"] = entityName;
                        Auto.Attributes["pm_prefix"] = pre;
                        // The new counter stores 1 with pm_isauto true, so this record gets 0001,
                        // and the next call adds 1 before formatting, giving 0002.
                        Auto.Attributes["pm_uniquenumber"] = 1;
                        Auto.Attributes["pm_beginnumber"] = 1;
                        Auto.Attributes["pm_seperator"] = "-";
                        Auto.Attributes["pm_isauto"] = true;
                        service.Create(Auto);
                        if (attribute != String.Empty)
                        {
                            // With prefix PO this gives PO-0001; with no prefix, PORD-0001.
                            if (pre != null)
                                entity.Attributes[attribute] = pre + (Auto.Contains("pm_seperator")?Auto.GetAttributeValue<string>("pm_seperator"):"-") + "0001";
                            else
                                entity.Attributes[attribute] = "PORD" + (Auto.Contains("pm_seperator") ? Auto.GetAttributeValue<string>("pm_seperator") : "-") + "0001";
                        }
                    }
                    else
                    {
                        int count = 0;
                        foreach (var item in AutoNumbers)
                        {
                            if (item.Attributes["pm_entityname"].ToString() == entityName)
                            {

                                // Only the first matching counter is used, and returning here
                                // skips the creation branch below.
                                UpdateEntity(item, entity, service, attribute, pre);
                                return;
                            }
                            else
                                count++;
                        }
                        // This is reached when rows came back but none matched by exact string
                        // comparison. The row created here has no pm_isauto, and
                        // pm_purchaseordernumber is written for any entity; with a null prefix the
                        // value is -0001.
                        if (count > 0)
                        {

                            Entity Auto = new Entity();
                            Auto.LogicalName = "pm_autonumber";
                            Auto.Attributes["pm_entityname"] = entityName;
                            Auto.Attributes["pm_name"] = entityName;
                            Auto.Attributes["pm_prefix"] = pre;
                            Auto.Attributes["pm_uniquenumber"] = 1;
                            Auto.Attributes["pm_beginnumber"] = 1;
                            Auto.Attributes["pm_seperator"] = "-";

                            service.Create(Auto);
                            entity.Attributes["pm_purchaseordernumber"] = pre + (Auto.Contains("pm_seperator") ? Auto.GetAttributeValue<string>("pm_seperator") : "-") + "0001";

                        }
                    }

                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                // All failures are rethrown as InvalidPluginExecutionException carrying only the
                // message, so the platform reports them as plugin errors; the stack and inner
                // exception are dropped.
                throw new InvalidPluginExecutionException(ex.Message);
            }
            catch (Exception exc)
            {
                throw new InvalidPluginExecutionException(exc.Message);
            }
        }
        /// <summary>
        /// Takes the matched counter row and the target. It sets attributeToUpdate on the target in
        /// memory and saves the counter's next value.
        /// </summary>
        public void UpdateEntity(Entity Autonnumber, Entity purchaseorder, IOrganizationService service, string attributeToUpdate, string EntityPrefix)
        {

            // Writing the counter's unchanged entity name first locks its row until this create's
            // transaction ends, so a concurrent create waits here, then reads the number saved here.
            service.Update(new Entity(Autonnumber.LogicalName, Autonnumber.Id) { ["pm_entityname"] = Autonnumber.GetAttributeValue<string>("pm_entityname") });
            // Reads every column again after the lock so the number comes from the latest saved
            // state, not from the row the query returned earlier.
            Autonnumber = service.Retrieve(Autonnumber.LogicalName, Autonnumber.Id, new ColumnSet(true));
            // GetAttributeValue returns 0 when a column is absent, so a counter without these
            // fields counts from 0.
            int begin = Autonnumber.GetAttributeValue<int>("pm_beginnumber");
            int current = Autonnumber.GetAttributeValue<int>("pm_uniquenumber");
            try
            {

                // Manual mode on first use: begin equals current, so begin is issued and current+1
                // is stored. For example, begin 5 and current 5 issue 0005 and store 6. The cast
                // throws if pm_isauto is missing.
                if (begin == current && !(bool)(Autonnumber["pm_isauto"]))
                {

                    string lastnum = "";

                    lastnum = GetUniqueNumber(begin);

                    int num = current + 1;
                    Autonnumber.Attributes["pm_uniquenumber"] = num;
                    service.Update(Autonnumber);
                    if (attributeToUpdate != string.Empty)
                    {
                        if (EntityPrefix != null)
                            purchaseorder.Attributes[attributeToUpdate] = EntityPrefix + (Autonnumber.Contains("pm_seperator") ? Autonnumber.GetAttributeValue<string>("pm_seperator") : "-") + lastnum;
                        else
                            purchaseorder.Attributes[attributeToUpdate] = "PORD" + (Autonnumber.Contains("pm_seperator") ? Autonnumber.GetAttributeValue<string>("pm_seperator") : "-") + lastnum;
                    }



                }
                else
                {
                    // Past the first use, the two modes read the stored value differently: auto
                    // mode treats it as the last number issued, manual mode as the next number to
                    // issue.
                    int number = Autonnumber.GetAttributeValue<int>("pm_uniquenumber");
                    string lastnum = "";
                    if ((bool)(Autonnumber["pm_isauto"]) == true)
                    {
                        // Auto mode with 7 stored issues 0008 and stores 8.
                        number = number + 1;
                        lastnum = GetUniqueNumber(number);
                    }
                    else
                    {

                        // Manual mode with 7 stored issues 0007 and stores 8.
                        lastnum = GetUniqueNumber(number);
                    }

                    if (attributeToUpdate != string.Empty)
                    {
                        if (EntityPrefix != null)
                            purchaseorder.Attributes[attributeToUpdate] = EntityPrefix + (Autonnumber.Contains("pm_seperator") ? Autonnumber.GetAttributeValue<string>("pm_seperator") : "-") + lastnum;
                        else
                            purchaseorder.Attributes[attributeToUpdate] = "PORD" + (Autonnumber.Contains("pm_seperator") ? Autonnumber.GetAttributeValue<string>("pm_seperator") : "-") + lastnum;
                    }

                    if ((bool)(Autonnumber["pm_isauto"]) == true)
                        Autonnumber.Attributes["pm_uniquenumber"] = number;
                    else
                    {
                        if ((bool)(Autonnumber["pm_isauto"]) == false)
                            Autonnumber.Attributes["pm_uniquenumber"] = (number + 1);
                    }
                    // The update sends back every column retrieved above, together with the new
                    // pm_uniquenumber.
                    service.Update(Autonnumber);
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            catch (Exception exc)
            {
                throw new InvalidPluginExecutionException(exc.Message);
            }
        }
        /// <summary>
        /// Returns pm_prefix of the first counter row for pm_purchaseorder. It returns null for
        /// other entities, when no counter exists or when the prefix column is absent.
        /// </summary>
        public string GetPrifix(string EntityName, IOrganizationService service)
        {
            try
            {
                if (EntityName == "pm_purchaseorder")
                {
                    DataCollection<Entity> AutoNumbers = GetAllAutoNumbers(service, EntityName);
                    if (AutoNumbers != null)
                    {
                        if (AutoNumbers[0].Attributes.Contains("pm_prefix"))
                            return AutoNumbers[0]["pm_prefix"].ToString();
                        else
                            return null;
                    }
                    else
                        return null;
                }
                else
                    return null;
            }
            catch (InvalidPluginExecutionException ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            catch (Exception exc)
            {
                throw new InvalidPluginExecutionException(exc.Message);
            }
        }
        /// <summary>
        /// Pads to four digits: 7 gives 0007, 42 gives 0042 and 999 gives 0999; from 1000 up the
        /// number is used as is, so 12345 stays 12345.
        /// </summary>
        public string GetUniqueNumber(int num)
        {

            try
            {
                if (num < 10)
                {
                    return "000" + num;
                }
                else if (num >= 10 && num < 100)
                {
                    return "00" + num;

                }
                else if (num >= 100 && num < 1000)
                {
                    return "0" + num;


                }
                else
                {
                    return num.ToString();
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            catch (Exception exc)
            {
                throw new InvalidPluginExecutionException(exc.Message);
            }
        }
        /// <summary>
        /// Fetches all columns of pm_autonumber rows whose pm_entityname equals entityName.
        /// </summary>
        public DataCollection<Entity> GetAllAutoNumbers(IOrganizationService Service, string entityName)
        {
            try
            {
                var query = new QueryExpression();
                query.EntityName = "pm_autonumber";
                query.ColumnSet = new ColumnSet(true);
                var con = new ConditionExpression("pm_entityname", ConditionOperator.Equal, entityName);
                var filter = new FilterExpression();
                filter.Conditions.Add(con);
                query.Criteria = filter;
                var res = Service.RetrieveMultiple(query);
                // An empty result becomes null, and every caller tests for null rather than for
                // Count.
                return (res.Entities.Count > 0 ? res.Entities : null);
            }
            catch (InvalidPluginExecutionException ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            catch (Exception exc)
            {
                throw new InvalidPluginExecutionException(exc.Message);
            }
        }
    }
}
