using Halfling.Events;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;

namespace Halfling.Gui.Components.Triggers
{
    /// <summary>
    /// Manages the individual IWidgetTrigger instances of a certain Widget.
    /// </summary>
    
    [ReflectiveSerialization(Explicit = true)]
    public partial class WidgetTriggerManager : ICollection<IWidgetTrigger>, IGenericSerializable, IGenericContentDeserializable
    {
        #region Properties

        /// <summary>
        /// Gets the number of triggers in the manager.
        /// </summary>

        public int Count
        {
            get { return _triggers.Count; }
        }

        /// <summary>
        /// Triggers can always be added and removed through the collection interface.
        /// </summary>
        bool ICollection<IWidgetTrigger>.IsReadOnly
        {
            get { return false; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a WidgetTriggerManager for the given widget.
        /// </summary>

        public WidgetTriggerManager(Widget widget)
            : base()
        {
            _triggers = new List<IWidgetTrigger>();

            if (widget == null)
            {
                throw new ArgumentNullException("widget");
            }
            _widget = widget;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Configures this manager to have the same triggers and configuration as the given manager.
        /// </summary>

        public void CopyTriggersFrom(WidgetTriggerManager other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            // Every current trigger is detached before copying. Because Clear runs before the
            // loop, passing this manager itself leaves it empty.
            Clear();

            foreach (IWidgetTrigger otherTrigger in other)
            {
                // Each trigger is cloned, so the two managers never share an instance, and each
                // clone is attached to this manager's widget.
                Add(otherTrigger.Clone());
            }
        }

        /// <summary>
        /// Adds the given trigger to this manager.
        /// </summary>

        public void Add(IWidgetTrigger trigger)
        {
            if (trigger == null)
            {
                throw new ArgumentNullException("trigger");
            }

            // The trigger is in the list before OnAttached runs, so it is already enumerable from
            // its attach hook. The same instance may be added twice, and OnAttached then runs once
            // per add.
            _triggers.Add(trigger);
            trigger.OnAttached(_widget);
        }

        /// <summary>
        /// Removes the first instance of the given trigger from this manager.
        /// </summary>

        public bool Remove(IWidgetTrigger trigger)
        {
            if (trigger == null)
            {
                throw new ArgumentNullException("trigger");
            }

            // Only the first matching entry is removed. OnDetached runs only when something was
            // actually removed.
            if (_triggers.Remove(trigger))
            {
                trigger.OnDetached(_widget);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Clears all triggers from the manager.
        /// </summary>

        public void Clear()
        {
            // Triggers are taken from the end, so removal never shifts the list. Each trigger
            // leaves the list before its OnDetached runs. The loop continues until the list is
            // empty, even if a detach hook adds triggers.
            while (_triggers.Count > 0)
            {
                IWidgetTrigger trigger = _triggers[_triggers.Count - 1];
                _triggers.RemoveAt(_triggers.Count - 1);
                trigger.OnDetached(_widget);
            }
        }

        /// <summary>
        /// Returns an enumerator over the triggers in the manager.
        /// </summary>

        public IEnumerator<IWidgetTrigger> GetEnumerator()
        {
            return _triggers.GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator over the triggers in the manager.
        /// </summary>

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Checks if the given trigger is in this manager.
        /// </summary>

        public bool Contains(IWidgetTrigger trigger)
        {
            if (trigger == null)
            {
                throw new ArgumentNullException("trigger");
            }

            return _triggers.Contains(trigger);
        }

        /// <summary>
        /// Copies the triggers in this manager to the given array at the given index.
        /// </summary>

        void ICollection<IWidgetTrigger>.CopyTo(IWidgetTrigger[] array, int arrayIndex)
        {
            // List.CopyTo throws when the array is null or lacks room from arrayIndex on.
            _triggers.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Writes the manager's contents to the generic writer.
        /// </summary>

        void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
        {
            // Saved as a plain ICollection<IWidgetTrigger>, so only the triggers are written and
            // the owning widget is not.
            writer.Write(this, typeof(ICollection<IWidgetTrigger>), WriteFlags.None, null, null);
        }

        /// <summary>
        /// Reads the manager's contents from the generic reader.
        /// </summary>

        void IGenericContentDeserializable.ReadContentFrom(GenericSerialReader reader, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
        {
            // Read back through the same collection type that WriteTo used, so the two stay in
            // step.
            reader.ReadContent(this, typeof(ICollection<IWidgetTrigger>), ReadFlags.None, null, null);
        }

        #endregion
    }
}
