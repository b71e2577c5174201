/*
 * Forms the body of an event-editing dialog: choose an event type, choose an entity type when the
 * event needs one, then edit triggers, actions and properties. Setting EventType or EntityType
 * calls UpdateEventData. That method closes generic event types over the entity, creates an event
 * instance and assigns a fresh EventData to Data. The Data setter hosts a generic
 * EventEditorControl for that data. Any change sets Changed, which Run binds to the dialog's save
 * button. Run copies the edited type and data back through its ref parameters only when the dialog
 * is accepted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using PRS.Shared.Events;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PRS.Shared
{
    /// <summary>
    /// Interaction logic for EventEditor.xaml
    /// </summary>
    public partial class EventEditor : UserControl, INotifyPropertyChanged
    {
        private EventType? _eventType;
        public EventType? EventType
        {
            get => _eventType;
            set
            {
                _eventType = value;
                OnPropertyChanged(nameof(EventType));
                // HasType is true only when the event class implements IEntityEvent<>, meaning an
                // entity type must be picked.
                HasType = value is not null && EventTypeHasEntityType(value.Value);
                // Every event type (save and scheduled) has a trigger list.
                HasTriggers = true;
                DoChanged();
                // UpdateEventData replaces any existing Data with fresh data for the new type.
                UpdateEventData();
            }
        }

        private Type _entityType;
        public Type EntityType
        {
            get => _entityType;
            set
            {
                _entityType = value;
                OnPropertyChanged(nameof(EntityType));
                UpdateEventData();
            }
        }

        private bool _hasTriggers = true;
        public bool HasTriggers
        {
            get => _hasTriggers;
            set
            {
                _hasTriggers = value;
                OnPropertyChanged(nameof(HasTriggers));
            }
        }

        private bool _hasProperties;
        public bool HasProperties
        {
            get => _hasProperties;
            set
            {
                _hasProperties = value;
                OnPropertyChanged(nameof(HasProperties));
            }
        }

        private bool _hasType;
        public bool HasType
        {
            get => _hasType;
            set
            {
                _hasType = value;
                OnPropertyChanged(nameof(HasType));
            }
        }

        /// <summary>
        /// These are the generic arguments used to build EventEditorControl; UpdateEventData sets
        /// them, or the Data setter infers them from incoming data.
        /// </summary>
        private Type EventDataType;
        private Type DataModelType;
        private IEventEditorControl _eventEditorControl;
        public IEventData Data
        {
            get => _eventEditorControl?.Data;
            set
            {
                OnPropertyChanged(nameof(Data));
                // Incoming data is hosted only when an event type is chosen; null data or no type
                // shows the placeholder instead.
                if (value is not null && EventType is not null)
                {
                    // When the types are not yet known, as when Run passes existing data for an
                    // entity event, they are read from the value's EventData<,> superclass.
                    // Setting EntityType here re-enters UpdateEventData, which assigns fresh Data.
                    // The control built below for value then replaces it, so the supplied data is
                    // what ends up shown.
                    if (EventDataType == null || DataModelType == null)
                    {
                        var dataType = CoreUtils.GetSuperclassDefinition(value.GetType(), typeof(EventData<,>));
                        EventDataType = dataType.GenericTypeArguments[0];
                        DataModelType = dataType.GenericTypeArguments[1];

                        var entity = EventTypeGetEntityType(EventType.Value, EventDataType);
                        if (entity != null)
                            EntityType = entity;
                    }
                    // The control is created by reflection with value as its constructor argument,
                    // because its generic arguments are known only at runtime.
                    var control = Activator.CreateInstance(
                        typeof(EventEditorControl<,>).MakeGenericType(EventDataType, DataModelType), value);
                    _eventEditorControl = control as IEventEditorControl;
                    // Forwarding OnChanged lets edits inside the hosted control mark this editor
                    // as changed.
                    _eventEditorControl.OnChanged += DoChanged;
                    Content.Content = control;
                    Content.Visibility = Visibility.Visible;
                    Placeholder.Visibility = Visibility.Collapsed;
                }
                else
                {
                    _eventEditorControl = null;
                    Content.Content = null;
                    Content.Visibility = Visibility.Collapsed;
                    Placeholder.Visibility = Visibility.Visible;
                }
                DoChanged();
            }
        }

        private bool _changed;
        public bool Changed
        {
            get => _changed;
            set
            {
                _changed = value;
                OnPropertyChanged(nameof(Changed));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public EventEditor()
        {
            InitializeComponent();
            EventTypeBox.ItemsSource = Enum.GetValues<EventType>();
            // The entity picker lists the non-generic Entity subclasses, sorted by name.
            var entityTypes = CoreUtils.Entities.Where(x => !x.IsGenericType && x.IsSubclassOf(typeof(Entity))).ToArray();
            CoreUtils.SortBy(entityTypes, x => x.Name);
            EntityTypeBox.ItemsSource = entityTypes;
        }
        
        private void DoChanged()
        {
            Changed = true;
        }

        private bool EventTypeHasEntityType(EventType eventType)
        {
            var definition = EventUtils.GetEventType(eventType);

            return CoreUtils.HasInterface(definition, typeof(IEntityEvent<>));
        }

        /// <summary>
        /// Finds the position of the entity type parameter in the open event definition and reads
        /// the same position from the closed type. For example, E&lt;T&gt; implementing
        /// IEntityEvent&lt;T&gt; gives index 0, so a closed E&lt;Customer&gt; yields Customer; it
        /// returns null when the event has no entity interface.
        /// </summary>
        private Type EventTypeGetEntityType(EventType eventType, Type eventDataType)
        {
            var eventTypeDefinition = EventUtils.GetEventType(eventType);
            var entityTypeDefinition = eventTypeDefinition?.GetInterfaceDefinition(typeof(IEntityEvent<>))?.GenericTypeArguments[0];

            if (eventTypeDefinition is null || entityTypeDefinition is null) return null;
            var index = Array.IndexOf(eventTypeDefinition.GetGenericArguments(), entityTypeDefinition);
            return eventDataType.GenericTypeArguments[index];
        }

        private void UpdateEventData()
        {
            // With no event type, or with an entity event whose entity is not yet chosen, the data
            // is cleared and the properties button is hidden.
            if (EventType == null || (EventTypeHasEntityType(EventType.Value) && EntityType == null))
            {
                Data = null;
                HasProperties = false;
                return;
            }

            var eventType = EventUtils.GetEventType(EventType.Value);
            
            if (eventType.IsGenericTypeDefinition)
            {
                // An open definition is closed by binding its IEntityEvent<> parameter to the
                // chosen entity type; if that build fails, the data is cleared.
                if (!CoreUtils.BuildGenericType(
                        eventType)
                    .AddInterface(typeof(IEntityEvent<>), EntityType)
                    .TryBuild(out eventType))
                {
                    Data = null;
                    HasProperties = false;
                    return;
                }
            }

            var dataModelType = eventType.GetInterfaceDefinition(typeof(IEvent<>)).GenericTypeArguments[0];

            // The properties button is offered only for events that implement IPropertiesEvent<>.
            HasProperties = eventType.HasInterface(typeof(IPropertiesEvent<>));

            var eventInstance = Activator.CreateInstance(eventType);
            // Both types are set before Data is assigned, so the Data setter skips inference and
            // builds the control for exactly these types.
            EventDataType = eventType;
            DataModelType = dataModelType;
            Data = Activator.CreateInstance(typeof(EventData<,>).MakeGenericType(eventType, dataModelType), eventInstance) as IEventData;

        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            if (EventDataType == null) return;
            var propertyGen = EventDataType.GetInterfaceDefinition(typeof(IPropertiesEvent<>));
            if (propertyGen == null) return;
            // TProperties is known only at runtime, so EditProperties is closed over it by
            // reflection and invoked on this instance.
            GetType().GetMethod("EditProperties", BindingFlags.Instance | BindingFlags.NonPublic)
                .MakeGenericMethod(propertyGen.GenericTypeArguments[0]).Invoke(this, []);
        }

        private void EditProperties<TProperties>() where TProperties : BaseObject,new()
        {
            // The properties are written back and the editor marked changed only when the object
            // editor is confirmed.
            if (Data?.Event is not IPropertiesEvent<TProperties> eventWithProperties) return;
            var properties = eventWithProperties.GetProperties();
            if (DynamicGridUtils.EditObject(properties))
            {
                eventWithProperties.SetProperties(properties);
                DoChanged();
            }
        }

        public static bool Run(ref EventType evType, ref IEventData eventData)
        {
            var editor = new EventEditor();
            editor.EventType = evType;
            if (eventData != null)
                editor.Data = eventData;
            // Changed is reset after setup so that loading the initial type and data does not
            // count as an edit, which leaves saving disabled until the user changes something.
            editor.Changed = false;
            var dialog = new DynamicContentDialog(editor, true)
            {
                SizeToContent = SizeToContent.Height,
                Title = "Edit Event"
            };
            dialog.Bind(DynamicContentDialog.CanSaveProperty, editor, x => x.Changed, mode: BindingMode.Default);
            if (dialog.ShowDialog() == true)
            {
                eventData = editor.Data;
                // When no event type was chosen, the enum's default value is returned.
                evType = editor.EventType ?? default;
                return true;
            }

            return false;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
    }
}
