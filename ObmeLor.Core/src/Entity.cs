using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace ObmeLor.Core
{
    /// <summary>
    /// This class exists so we don't have to make Entity (the base class for
    /// most persistent business objects) generic.
    ///
    /// Why is that important? Specifically, because a generic base
    /// allows us to store a collection of pure Entities (EntityList) rather
    /// than having to store lists of a particular type (EntityList[T])
    /// </summary>

    public abstract class Entity : BaseObject, IEntity
    {
        #region Base Properties

        /// <summary>
        /// Field initialisers run before any constructor body, so a new entity starts stamped with
        /// the current local time and the current client user, without raising change events.
        /// </summary>
        private DateTime fLastUpdate = DateTime.Now;
        private string fLastUpdateBy = Clients.ClientFactory.UserID;
        private DateTime fCreated = DateTime.Now;
        private string fCreatedBy = Clients.ClientFactory.UserID;
        /// <summary>
        /// Guid.Empty is the "not yet assigned" value; link checks treat an empty ID as no record.
        /// </summary>
        private Guid fid = Guid.Empty;
        private Guid fdeleted = Guid.Empty;

        /// <summary>
        /// Returns the date and time of the most recent UPDATE action performed
        /// on an Entity derived object. This property is automatically set whenever a
        /// PROPERTY_EDITED event is encountered.
        /// </summary>
        [TimestampEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        [RequiredColumn]
        public virtual DateTime LastUpdate
        {
            get => fLastUpdate;
            set
            {
                // Setting the same value returns early, so no change event fires and
                // DoPropertyChanged cannot loop back into this setter.
                if (DateTime.Equals(fLastUpdate, value))
                {
                    return;
                }

                // Before and after are read through the property rather than the field so an
                // override of LastUpdate reports what callers actually see.
                var before = LastUpdate;

                fLastUpdate = value;

                var after = LastUpdate;

                OnPropertyChanged(nameof(LastUpdate), before, after);
            }
        }

        /// <summary>
        /// The username of the user who was logged in to RenreNor when the object last updated.
        /// Again, this property is automatically set whenever a PROPERTY_EDITED method
        /// is encountered.
        /// </summary>
        [CodeEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        [RequiredColumn]
        public string LastUpdateBy
        {
            get => fLastUpdateBy;
            set
            {
                // Ordinal comparison means user names differing only in case count as a change.
                if (string.Equals(fLastUpdateBy, value, StringComparison.Ordinal))
                {
                    return;
                }

                var before = LastUpdateBy;

                fLastUpdateBy = value;

                var after = LastUpdateBy;

                OnPropertyChanged(nameof(LastUpdateBy), before, after);
            }
        }

        /// <summary>
        /// The date and time the Entity based object was created.
        /// </summary>
        [NullEditor]
        [RequiredColumn]
        public virtual DateTime Created
        {
            get => fCreated;
            set
            {
                if (DateTime.Equals(fCreated, value))
                {
                    return;
                }

                var before = Created;

                fCreated = value;

                var after = Created;

                OnPropertyChanged(nameof(Created), before, after);
            }
        }

        /// <summary>
        /// The username of the user who created the object.
        /// </summary>
        [NullEditor]
        [RequiredColumn]
        public virtual string CreatedBy
        {
            get => fCreatedBy;
            set
            {
                if (string.Equals(fCreatedBy, value, StringComparison.Ordinal))
                {
                    return;
                }

                var before = CreatedBy;

                fCreatedBy = value;

                var after = CreatedBy;

                OnPropertyChanged(nameof(CreatedBy), before, after);
            }
        }

        /// <summary>
        /// The database ID of the Entity based object. Currently this is a GUID and must be
        /// unique among all types of Entities. (ie, you can't have two Accounts and two
        /// Contacts with the same ID).
        /// </summary>
        [NullEditor]
        [RequiredColumn]
        public Guid ID
        {
            get => fid;
            set
            {
                if (fid.Equals(value))
                {
                    return;
                }

                var before = ID;

                fid = value;

                var after = ID;

                OnPropertyChanged(nameof(ID), before, after);
            }
        }

        /// <summary>
        /// DEPRECATED - DO NOT USE.
        /// In the early days of ObmeLor, the Deleted property was planned to be used as part of the
        /// 'Undelete' workflow, but that was never implemented.
        ///
        /// DO NOT SERIALIZE.
        /// </summary>
        [NullEditor]
        [DoNotSerialize]
        [Obsolete]
        public Guid Deleted
        {
            get => fdeleted;
            set
            {
                if (fdeleted.Equals(value))
                {
                    return;
                }

                var before = Deleted;

                fdeleted = value;

                var after = Deleted;

                OnPropertyChanged(nameof(Deleted), before, after);
            }
        }

        #endregion

        #region Utilities

        /// <summary>
        /// This function returns the base type of a derived class
        /// in the Entity hierchy. We check this to make sure the class provided
        /// implements IPersistent, and then check the base type for valid confirmation.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static Type ClassVersion(Type t)
        {
            var typeinfo = t.GetTypeInfo();

            // This call's result is discarded; only the second GetInterfaces call below is used.
            typeinfo.GetInterfaces();

            // The checks apply only to IPersistent types; any other type just gets its base type
            // back.
            if (typeinfo.GetInterfaces().Contains(typeof(IPersistent)))
            {
                if (typeinfo.BaseType == null)
                {
                    throw new Exception(t.Name + " hase no Base Type");
                }

                if (typeinfo.BaseType.Equals(typeof(Entity)))
                {
                    throw new Exception(
                        t.Name + " may not derive directly from TEntity");
                }

                // DeclaredOnly limits the count to public instance properties written on this
                // exact type, not inherited ones.
                if (t.GetTypeInfo().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly).Count() > 0)
                {
                    throw new Exception(t.Name + "may not declare properties");
                }
            }

            // May return null for a non-IPersistent type with no base type, such as object.
            return t.GetTypeInfo().BaseType;
        }


        /// <summary>
        /// Returns whether an entity link is valid
        /// </summary>
        /// <param name="expression">Expression to property where the Entity Link association is stored</param>
        /// <param name="arg">The CoreRow object (must implement ViewFields)
        /// <typeparam name="T">The type of the row that the link occurs in.</typeparam>
        /// <typeparam name="U">The type of the link itself</typeparam>
        public static bool IsEntityLinkValid<T, U>(System.Linq.Expressions.Expression<Func<T, U>> expression, CoreRow arg)
            where U : IEntityLink
        {
            return arg.IsEntityLinkValid(expression);
        }

        /// <summary>
        /// Returns the ID of the entity link
        /// If the EntityLink is invalid, return null instead
        /// </summary>
        /// <param name="expression">Expression to property where the Entity Link association is stored</param>
        /// <param name="arg">The CoreRow object (must implement ViewFields)
        /// <typeparam name="T">The type of the row that the link occurs in.</typeparam>
        /// <typeparam name="U">The type of the link itself</typeparam>
        public static Guid? EntityLinkID<T, U>(System.Linq.Expressions.Expression<Func<T, U>> expression, CoreRow arg)
            where U : IEntityLink
        {
            // The path is joined with "." so the nested ID and Deleted columns can be read as
            // "Path.ID" and "Path.Deleted".
            var path = CoreUtils.GetFullPropertyName(expression, ".");
            var id = arg.Get<Guid>(path + ".ID", true);

            // A link counts as absent both when its ID is empty and when its Deleted marker is
            // set, so a deleted target yields null rather than a stale ID.
            if (id == Guid.Empty || arg.Get<Guid>(path + ".Deleted", true) != Guid.Empty)
            {
                return null;
            }

            return id;
        }


        #endregion


        #region Taxing

        /// <summary>
        /// Reentrancy guard: each tax setter below raises SetChanged again, and without this flag
        /// ExTax, Tax and IncTax would keep recalculating each other.
        /// </summary>
        private bool bTaxing = false;

        protected override void SetChanged(string name, object before, object after)
        {
            base.SetChanged(name, before, after);
            // Tax is recalculated after the base records the change, so the triggering property is
            // already stored when the others are derived from it.
            CheckTax(name, before, after);
        }

        private void CheckTax(string name, object before, object after)
        {
            if (this is ITaxable taxableThis && bTaxing == false)
            {
                bTaxing = true;

                try
                {
                    // Example for ExTax 100 at TaxRate 10: Tax becomes 10 and IncTax 110.
                    if (name.Equals("ExTax"))
                    {
                        // Changed total.. Keep tax at same percentage..
                        taxableThis.Tax = ((double)after) * (taxableThis.TaxRate / 100);
                        taxableThis.IncTax = ((double)after) + taxableThis.Tax;
                    }
                    else if (name.Equals("TaxRate"))
                    {
                        // Changed Rate.. Same Ex. New Tax, Inc
                        taxableThis.Tax = taxableThis.ExTax * (((double)after) / 100);
                        // Example for TaxRate changed to 15 with ExTax 200: Tax becomes 30 and
                        // IncTax 230.
                        taxableThis.IncTax = taxableThis.ExTax + taxableThis.Tax;
                    }
                    else if (name.Equals("Tax"))
                    {
                        // Edited tax.. Just change Inc Tax..
                        taxableThis.IncTax = taxableThis.ExTax + ((double)after);
                    }
                    else if (name.Equals("IncTax"))
                    {
                        // Edited total..
                        taxableThis.ExTax = ((double)after) / ((100 + taxableThis.TaxRate) / 100);
                        taxableThis.Tax = ((double)after) - taxableThis.ExTax;
                    }
                }
                catch (Exception e)
                {
                    // A failed cast or setter is logged and swallowed, so one bad tax value never
                    // aborts the original property change.
                    Logger.Send(LogType.Error, "", string.Join("\n", e.Message, e.StackTrace));
                }

                // Reset only after the try/catch, so the guard clears even when the recalculation
                // throws.
                bTaxing = false;
            }
        }

        #endregion

        #region Property Changed

        protected override void DoPropertyChanged(string name, object before, object after)
        {
            // When observation is off, as during loading or SetID, the audit stamps are left
            // untouched.
            if (!IsObserving())
            {
                return;
            }

            // Skipping when LastUpdate itself changed keeps a value set by hand, and stops the
            // assignment below from re-entering this method endlessly.
            if (name.Equals("LastUpdate") is false)
            {
                // User Changed it manually..
                // Probably importing.. Dont overwrite it.
                LastUpdate = DateTime.Now;
            }
            // LastUpdateBy is refreshed even when LastUpdate was set by hand.
            LastUpdateBy = Clients.ClientFactory.UserID;
        }

        #endregion
    }
}
