// Stands in for the SCSM SDK's common types (Microsoft.EnterpriseManagement.Common and .Configuration): exceptions,
// enumerations, Pair, HierarchyNode, the base classes with Id and ManagementGroup, and the generic properties of
// instances.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.Common
{
    public enum TraversalDepth { OneLevel, Recursive }
    public enum CacheMode { None, Configuration, ManagementPacks, Custom }
    public enum CacheConfiguration { Default, SMConsole, SMPortal }
    public enum SortingOrder { Ascending, Descending }
    public enum ObjectPropertyRetrievalBehavior { All, None, OnlyRequested }
    public enum ObjectRetrievalOptions { Buffered, NonBuffered }
    public enum ObjectProjectionOptions { None }
    [Flags] public enum EnterpriseManagementObjectAccessRights { None = 0, Read = 1, Write = 2, ReadOnly = 4 }
    public enum EnterpriseManagementObjectHistoryChangeType { Insert, Update, Delete }
    public enum ManagementPackExceptionCodes { Unknown, ManagementPackObjectAlreadyDeleted }

    [Serializable]
    public class EnterpriseManagementException : Exception
    {
        public EnterpriseManagementException() { }
        public EnterpriseManagementException(string message) : base(message) { }
        public EnterpriseManagementException(string message, Exception innerException) : base(message, innerException) { }
        protected EnterpriseManagementException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class ObjectNotFoundException : EnterpriseManagementException
    {
        public ObjectNotFoundException(string message) : base(message) { }
        public ObjectNotFoundException(string message, Exception innerException) : base(message, innerException) { }
        public ObjectNotFoundException(Type objectType, Guid id) : base("No " + objectType.Name + " with id " + id + " was found.") { }
        public ObjectNotFoundException(Type objectType, string message) : base(objectType.Name + " not found: " + message) { }
    }

    [Serializable]
    public class ManagementPackException : EnterpriseManagementException
    {
        public ManagementPackException(string message) : base(message) { }
        public ManagementPackException(string message, ManagementPackExceptionCodes exceptionCode) : base(message) { ExceptionCode = exceptionCode; }
        public ManagementPackExceptionCodes ExceptionCode { get; }
    }

    [Serializable]
    public class InvalidCriteriaException : EnterpriseManagementException
    {
        public InvalidCriteriaException(string message) : base(message) { }
    }

    [Serializable]
    public class ContainerException : EnterpriseManagementException
    {
        public ContainerException(string message) : base(message) { }
    }

    [Serializable]
    public class InvalidSimpleObjectValueException : EnterpriseManagementException
    {
        public InvalidSimpleObjectValueException(string className, string propertyName, string errorType, string message) : base(message)
        { ClassName = className; PropertyName = propertyName; ErrorType = errorType; }
        public string ClassName { get; }
        public string PropertyName { get; }
        public string ErrorType { get; }
    }

    [Serializable]
    public class InvalidSortPropertyException : EnterpriseManagementException
    {
        public InvalidSortPropertyException(string propertyName, string message) : base(message) { PropertyName = propertyName; }
        public string PropertyName { get; }
    }

    [Serializable]
    public class UnauthorizedAccessEnterpriseManagementException : EnterpriseManagementException
    {
        public UnauthorizedAccessEnterpriseManagementException(string message, string methodName, Guid classId, Guid objectId, IList<string> operationNames) : base(message)
        { MethodName = methodName; ClassId = classId; ObjectId = objectId; OperationNames = operationNames ?? new List<string>(); }
        public string MethodName { get; }
        public Guid ClassId { get; }
        public Guid ObjectId { get; }
        public IList<string> OperationNames { get; }
    }

    public class Pair<TFirst, TSecond>
    {
        public Pair(TFirst first, TSecond second) { First = first; Second = second; }
        public TFirst First { get; }
        public TSecond Second { get; }
    }

    public class HierarchyNode<T>
    {
        internal HierarchyNode(T item, IList<HierarchyNode<T>> childNodes) { Item = item; ChildNodes = childNodes; }
        public T Item { get; }
        public IList<HierarchyNode<T>> ChildNodes { get; }
    }

    public abstract class MonitoringBase
    {
        internal MonitoringBase(EnterpriseManagementGroup managementGroup) { ManagementGroup = managementGroup; }
        public EnterpriseManagementGroup ManagementGroup { get; internal set; }
    }

    public abstract class MonitoringBaseWithId : MonitoringBase
    {
        internal MonitoringBaseWithId(EnterpriseManagementGroup managementGroup, Guid id) : base(managementGroup) { Id = id; }
        public Guid Id { get; internal set; }
    }

    public abstract class EnterpriseManagementBase : MonitoringBaseWithId
    {
        internal EnterpriseManagementBase(EnterpriseManagementGroup managementGroup, Guid id) : base(managementGroup, id) { }
    }

    /// <summary>Named only in a using alias of the portal.</summary>
    public class CriteriaTransaction { }

    /// <summary>Named only in a using alias of the console extension.</summary>
    public class DataObject { }
}

namespace Microsoft.EnterpriseManagement.Configuration
{
    public enum EnterpriseManagementObjectGenericPropertyName { Id, Name, Path, FullName, DisplayName, LastModified, TimeAdded, LastModifiedBy }

    public class EnterpriseManagementObjectGenericProperty
    {
        public EnterpriseManagementObjectGenericProperty(EnterpriseManagementObjectGenericPropertyName propertyName) { PropertyName = propertyName; }
        public EnterpriseManagementObjectGenericPropertyName PropertyName { get; }
    }
}

namespace Microsoft.EnterpriseManagement
{
    /// <summary>A generic property of every instance (Id, Name, Path, FullName, DisplayName, LastModified, TimeAdded, LastModifiedBy).</summary>
    public class GenericProperty
    {
        GenericProperty(string name, Type type) { PropertyName = name; SystemType = type; }
        public string PropertyName { get; }
        public Type SystemType { get; }

        public static IList<GenericProperty> GetGenericProperties() => new List<GenericProperty>
        {
            new GenericProperty("Id", typeof(Guid)), new GenericProperty("Name", typeof(string)), new GenericProperty("Path", typeof(string)),
            new GenericProperty("FullName", typeof(string)), new GenericProperty("DisplayName", typeof(string)), new GenericProperty("LastModified", typeof(DateTime)),
            new GenericProperty("TimeAdded", typeof(DateTime)), new GenericProperty("LastModifiedBy", typeof(Guid)),
        };
    }
}
