/*
 * Wraps a service manager object projection as a bindable offering whose properties read and write
 * named fields of the projection's root object, raising PropertyChanging before and
 * PropertyChanged after each write. A derived class supplies ExtensionTypeName and ReadProperties.
 * The constructors either load the projection by id from a management group or wrap an existing
 * object, and then ReadPropertiesInternal reassigns a few fields through their setters. The
 * management group reference is shared by ManagementGroup, Status and ManagementPackId. Save
 * assigns an identifier on the first save and then writes the projection back with Overwrite.
 */
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using System;
using System.ComponentModel;
using obsaLin.ITSMPortal.Shared.Model;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.EnterpriseManagement;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog
{
    public abstract class Offering : INotifyPropertyChanged, INotifyPropertyChanging
    {
        /// <summary>
        /// Backing projection for every field accessor. The constructor taking only the service
        /// leaves it null, so property reads and Save throw NullReferenceException until a derived
        /// class assigns EMO.
        /// </summary>
        protected EnterpriseManagementObjectProjection emoOffering;
        /// <summary>
        /// Name handed to ExtensionIdentifier.CreateTypeIdentifier when Save generates an
        /// identifier.
        /// </summary>
        protected abstract string ExtensionTypeName { get; }
        /// <summary>
        /// Set by the constructors and read by ManagementGroup. The Status setter reads it
        /// directly, so that path skips the reconnect done in ManagementGroup.
        /// </summary>
        private Microsoft.EnterpriseManagement.EnterpriseManagementGroup mg;
        /// <summary>
        /// Cached pack, filled only by the ManagementPackId setter. It stays null on an instance
        /// whose ManagementPackId was only read, never assigned.
        /// </summary>
        private Microsoft.EnterpriseManagement.Configuration.ManagementPack managementPack;

        /// <summary>
        /// Fired when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// the event is fired when a property value is going to be changed.
        /// </summary>
        public event PropertyChangingEventHandler PropertyChanging;

        #region Protected methods
        /// <summary>
        /// Handlers run synchronously on the caller's thread; with no subscribers nothing is
        /// raised.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Protected internal, so types in the same assembly can also raise PropertyChanging for
        /// this offering.
        /// </summary>
        protected internal void OnPropertyChanging(string propertyName)
        {
            if (PropertyChanging != null)
            {
                PropertyChanging(this, new PropertyChangingEventArgs(propertyName));
            }
        }
        #endregion
        #region Abstract methods
        /// <summary>
        /// Abstract hook for derived classes; none of the constructors here calls it, they use
        /// ReadPropertiesInternal instead.
        /// </summary>
        protected abstract void ReadProperties();
        #endregion
        #region Public properties
        public EnterpriseManagementObjectProjection EMO
        {
            get { return emoOffering; }
            protected set
            {
                this.OnPropertyChanging("EMO");
                emoOffering = value;
                OnPropertyChanged("EMO");
                // IsNew is computed from the projection's object, so replacing the projection also
                // announces a change to IsNew.
                this.OnPropertyChanged("IsNew");
            }
        }

        /// <summary>
        /// Determines whether the offering is a new offering.
        /// </summary>
        public bool IsNew
        {
            // Delegates to the underlying object's IsNew flag; no separate state is kept here.
            get { return emoOffering.Object.IsNew; }
        }
        /// <summary>
        /// Gets the ManagementGroup object.
        /// </summary>
        public Microsoft.EnterpriseManagement.EnterpriseManagementGroup ManagementGroup
        {
            get
            {
                // Reconnects a disconnected group before handing it out; a null group is returned
                // as is.
                if (this.mg != null && this.mg.IsConnected == false)
                {
                    this.mg.Reconnect();
                }
                return this.mg;
            }
        }



        public string Title
        {
            get
            {
                // Each accessor indexes the root object by property name and casts its Value; the
                // same pattern holds for every field property below.
                return (string)emoOffering.Object[null, "Title"].Value;
            }
            set
            {
                this.OnPropertyChanging("Title");
                emoOffering.Object[null, "Title"].Value = value;
                OnPropertyChanged("Title");
            }
        }

        public string Notes
        {
            get
            {
                return (string)emoOffering.Object[null, "Notes"].Value;
            }
            set
            {
                this.OnPropertyChanging("Notes");
                emoOffering.Object[null, "Notes"].Value = value;
                OnPropertyChanged("Notes");
            }
        }

        public string BriefDescription
        {
            get
            {
                return (string)emoOffering.Object[null, "BriefDescription"].Value;
            }
            set
            {
                this.OnPropertyChanging("BriefDescription");
                emoOffering.Object[null, "BriefDescription"].Value = value;
                OnPropertyChanged("BriefDescription");
            }
        }

        public string Overview
        {
            get
            {
                return (string)emoOffering.Object[null, "Overview"].Value;
            }
            set
            {
                this.OnPropertyChanging("Overview");
                emoOffering.Object[null, "Overview"].Value = value;
                OnPropertyChanged("Overview");
            }
        }

        public DateTime? PublishDate
        {
            get
            {
                return (DateTime?)emoOffering.Object[null, "PublishDate"].Value;
            }
            set
            {
                this.OnPropertyChanging("PublishDate");

                // Either branch stores the date or null, clearing the field; the getter casts back
                // to DateTime?, so a cleared field reads as null.
                if (value.HasValue)
                {
                    emoOffering.Object[null, "PublishDate"].Value = value.Value;
                }
                else
                {
                    emoOffering.Object[null, "PublishDate"].Value = null;
                }

                OnPropertyChanged("PublishDate");
            }
        }

        public string Comment
        {
            get
            {
                return (string)emoOffering.Object[null, "Comment"].Value;
            }
            set
            {
                this.OnPropertyChanging("Comment");
                emoOffering.Object[null, "Comment"].Value = value;
                OnPropertyChanged("Comment");
            }
        }

        public string ID
        {
            get
            {
                return (string)emoOffering.Object[null, "ID"].Value;
            }
            // Private setter: only Save assigns the identifier.
            private set
            {
                this.OnPropertyChanging("ID");
                emoOffering.Object[null, "ID"].Value = value;
                OnPropertyChanged("ID");
            }
        }

        public string Domain
        {
            get
            {
                return (string)emoOffering.Object[null, "Domain"].Value;
            }
            set
            {
                this.OnPropertyChanging("Domain");
                emoOffering.Object[null, "Domain"].Value = value;
                OnPropertyChanged("Domain");
            }
        }
        public string Path
        {
            get
            {
                return (string)emoOffering.Object[null, "Path"].Value;
            }
            set
            {
                this.OnPropertyChanging("Path");
                emoOffering.Object[null, "Path"].Value = value;
                OnPropertyChanged("Path");
            }
        }

        public Guid ManagementPackId
        {
            get
            {
                // Unboxing to Guid needs a stored Guid; a null Value throws NullReferenceException
                // here and in the other Guid getters.
                return (Guid)emoOffering.Object[null, "Internal_ManagementPackId"].Value;
            }
            set
            {
                this.OnPropertyChanging("ManagementPackId");
                // Both the id and the derived ManagementPack are announced, because this setter
                // also resolves and caches the pack.
                this.OnPropertyChanging("ManagementPack");
                emoOffering.Object[null, "Internal_ManagementPackId"].Value = value;
                // Resolves through ManagementGroup, which reconnects if needed; the lookup
                // completes before the changed events fire.
                this.managementPack = ManagementGroup.ManagementPacks.GetManagementPack(value);
                OnPropertyChanged("ManagementPackId");
                OnPropertyChanged("ManagementPack");
            }
        }

        public Guid ElementId
        {
            get
            {
                return (Guid)this.emoOffering.Object[null, "Internal_ElementId"].Value;
            }
            set
            {
                this.OnPropertyChanging("ElementId");
                this.emoOffering.Object[null, "Internal_ElementId"].Value = value;
                OnPropertyChanged("ElementId");
            }
        }

        public Guid ParentId
        {
            get
            {
                return (Guid)this.emoOffering.Object[null, "Internal_ParentId"].Value;
            }
            set
            {
                this.OnPropertyChanging("ParentId");
                this.emoOffering.Object[null, "Internal_ParentId"].Value = value;
                OnPropertyChanged("ParentId");
            }
        }

        public OfferingStatusEnum Status
        {
            get
            {
                // Maps the stored enumeration to OfferingStatusEnum by id: null, or any id other
                // than the published and draft ids, yields Unknown.
                if (this.emoOffering.Object[null, "Status"].Value == null)
                    return OfferingStatusEnum.Unknown;
                if (((ManagementPackEnumeration)this.emoOffering.Object[null, "Status"].Value).Id == Constants.Enum_System_Offering_StatusEnum_Published)
                    return OfferingStatusEnum.Published;
                if (((ManagementPackEnumeration)this.emoOffering.Object[null, "Status"].Value).Id == Constants.Enum_System_Offering_StatusEnum_Draft)
                    return OfferingStatusEnum.Draft;
                return OfferingStatusEnum.Unknown;
            }
            set
            {
                this.OnPropertyChanging("Status");
                // Null and Unknown both clear the field. A value matching no case leaves the
                // stored value untouched, while both events still fire.
                switch (value)
                {
                    case OfferingStatusEnum.Null:
                    case OfferingStatusEnum.Unknown:
                        this.emoOffering.Object[null, "Status"].Value = null;
                        break;
                    case OfferingStatusEnum.Published:
                        // Uses mg directly, so a group must already be set, but the reconnect in
                        // ManagementGroup is not applied.
                        this.emoOffering.Object[null, "Status"].Value = mg.EntityTypes.GetEnumeration(Constants.Enum_System_Offering_StatusEnum_Published);
                        break;
                    case OfferingStatusEnum.Draft:
                        this.emoOffering.Object[null, "Status"].Value = mg.EntityTypes.GetEnumeration(Constants.Enum_System_Offering_StatusEnum_Draft);
                        break;
                }
                OnPropertyChanged("Status");
            }
        }
        public ManagementPack ManagementPack
        {
            // Read-only; the ManagementPackId setter is the only place it is filled.
            get { return this.managementPack; }
        }

        #endregion

        #region Constructors

        public Offering(Guid emoId, IMGService mgService, Guid typeProjectionId)
        {
            // Query criteria are formatted from Constants.CriteriaGetObjectById with emoId and
            // bound to the given type projection.
            var c = new ObjectProjectionCriteria(string.Format(Constants.CriteriaGetObjectById, emoId), mgService.MG.EntityTypes.GetTypeProjection(typeProjectionId), mgService.MG);
            var r = mgService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(c, ObjectQueryOptions.Default);
            // An empty result raises ObjectNotFoundException; otherwise only the first projection,
            // at index 0, is used.
            if (r.Count == 0)
                throw new ObjectNotFoundException(typeof(EnterpriseManagementObjectProjection), emoId);
            this.EMO = r.GetData(0);
            // mg must be set before ReadPropertiesInternal, whose Status assignment fetches
            // enumerations from it.
            mg = mgService.MG;
            ReadPropertiesInternal();
        }
        public Offering(EnterpriseManagementObject emoOffering)
        {

            // The object is wrapped in a new projection rooted at it, and the group is taken from
            // the object itself.
            this.EMO = new EnterpriseManagementObjectProjection(emoOffering);
            this.mg = emoOffering.ManagementGroup;
            ReadPropertiesInternal();
        }
        public Offering(IMGService mgService)
        {
            // Only the group is stored; EMO stays null here.
            this.mg = mgService.MG;
        }

        #endregion

        private void ReadPropertiesInternal()
        {
            // Each field is read from the projection and written back through its setter. As a
            // result, change events fire and Status is replaced by the enumeration instance
            // fetched from mg.
            this.BriefDescription = (string)emoOffering.Object[null, "BriefDescription"].Value;
            this.ParentId = (Guid)emoOffering.Object[null, "Internal_ParentId"].Value;
            // With no stored status nothing is assigned. An unrecognised id maps to Unknown, whose
            // setter case stores null, so that field ends up cleared.
            if (emoOffering.Object[null, "Status"].Value != null)
            {
                if (((ManagementPackEnumeration)emoOffering.Object[null, "Status"].Value).Id == Constants.Enum_System_Offering_StatusEnum_Published)
                {
                    Status = OfferingStatusEnum.Published;
                }
                else if (((ManagementPackEnumeration)emoOffering.Object[null, "Status"].Value).Id == Constants.Enum_System_Offering_StatusEnum_Draft)
                {
                    Status = OfferingStatusEnum.Draft;
                }
                else
                {
                    Status = OfferingStatusEnum.Unknown;
                }
            }
        }

        public virtual void Save()
        {
            // An identifier is generated only when none is stored, so later saves keep the first
            // one.
            if (string.IsNullOrEmpty(this.ID))
            {
                // The name is "Offering." followed by a fresh GUID in D format: 32 hex digits in
                // hyphenated 8-4-4-4-12 groups.
                var s = "Offering." + Guid.NewGuid().ToString("D");
                var typeId = ExtensionIdentifier.CreateTypeIdentifier(ExtensionTypeName);
                // Combines the cached ManagementPack, the generated name and the type identifier
                // into the object identifier stored in ID.
                this.ID = ExtensionIdentifier.CreateObjectIdentifier(ManagementPack, s, typeId).ToString();
            }
            // Writes the projection back to the management group; this runs on every save, whether
            // or not an ID was just generated.
            emoOffering.Overwrite();
        }
    }
}
