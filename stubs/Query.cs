// Stand-in for the CRM 4.0 SDK's query classes (Microsoft.Crm.Sdk.Query): written from what SyvoNia calls, not Microsoft's code.
using System.Collections.Generic;

namespace Microsoft.Crm.Sdk.Query
{
    public abstract class ColumnSetBase { }
    public class AllColumns : ColumnSetBase { }

    public class ColumnSet : ColumnSetBase
    {
        public List<string> Attributes = new List<string>();
        public ColumnSet() { }
        public ColumnSet(string[] attributes) { AddColumns(attributes); }
        public void AddColumns(params string[] columns) { Attributes.AddRange(columns); }
    }

    public abstract class QueryBase
    {
        public string EntityName;
        public ColumnSetBase ColumnSet;
    }

    public class QueryByAttribute : QueryBase
    {
        public string[] Attributes;
        public object[] Values;
    }

    /// <summary>
    /// Only Equal is defined here, whereas the SDK's ConditionOperator also has NotEqual, Like, In,
    /// GreaterThan and many more.
    /// </summary>
    public enum ConditionOperator { Equal }
    public enum LogicalOperator { And, Or }
    public enum JoinOperator { Inner, LeftOuter }
    public enum OrderType { Ascending, Descending }

    public class ConditionExpression
    {
        public string AttributeName;
        public ConditionOperator Operator;
        public object[] Values;
        public ConditionExpression() { }

        public ConditionExpression(string attributeName, ConditionOperator conditionOperator, params object[] values)
        {
            AttributeName = attributeName;
            Operator = conditionOperator;
            Values = values;
        }
    }

    public class FilterExpression
    {
        public LogicalOperator FilterOperator;
        public List<ConditionExpression> Conditions = new List<ConditionExpression>();
        public void AddCondition(ConditionExpression condition) { Conditions.Add(condition); }
    }

    public class LinkEntity
    {
        public string LinkFromEntityName;
        public string LinkFromAttributeName;
        public string LinkToEntityName;
        public string LinkToAttributeName;
        public JoinOperator JoinOperator;
    }

    public class OrderExpression
    {
        public string AttributeName;
        public OrderType OrderType;
    }

    public class PagingInfo
    {
        public int Count;
        public int PageNumber;
        public string PagingCookie;
    }

    public class QueryExpression : QueryBase
    {
        public FilterExpression Criteria = new FilterExpression();
        public bool Distinct;
        public PagingInfo PageInfo;
        public List<OrderExpression> Orders = new List<OrderExpression>();
        public List<LinkEntity> LinkEntities = new List<LinkEntity>();

        public void AddOrder(string attributeName, OrderType orderType)
        {
            Orders.Add(new OrderExpression { AttributeName = attributeName, OrderType = orderType });
        }

        public LinkEntity AddLink(string linkFromAttributeName, string linkToEntityName, string linkToAttributeName)
        {
            return AddLink(linkFromAttributeName, linkToEntityName, linkToAttributeName, JoinOperator.Inner);
        }

        public LinkEntity AddLink(string linkFromAttributeName, string linkToEntityName, string linkToAttributeName, JoinOperator joinOperator)
        {
            LinkEntity link = new LinkEntity
            {
                LinkFromEntityName = EntityName, LinkFromAttributeName = linkFromAttributeName,
                LinkToEntityName = linkToEntityName, LinkToAttributeName = linkToAttributeName, JoinOperator = joinOperator
            };
            LinkEntities.Add(link);
            return link;
        }
    }
}
