// Stand-in for ServiceStack.DataAnnotations (ServiceStack.Interfaces, not served here): the three
// attributes the CRM's table classes carry; stubs/crm/ServiceStack.OrmLite.cs reads them.
using System;

namespace ServiceStack.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class AliasAttribute : Attribute
    {
        public string Name { get; }
        public AliasAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class AutoIncrementAttribute : Attribute { }
}
