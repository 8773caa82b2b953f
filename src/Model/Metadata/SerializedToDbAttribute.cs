using System;

namespace Brimerel.ICSCommon.Model.Metadata
{
    /// <summary>
    /// Marks a class whose instances are stored in the database.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SerializedToDbAttribute : Attribute
    {
        public SerializedToDbAttribute(string description = null)
        {
            Description = description;
        }

        public string Description { get; }
    }
}
