// Stand-in for the Jot library (not served here): only what Winify's WindowState and its callers use.
// Track applies the values saved under the object's id and saves them again when the PersistOn event fires.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Jot
{
    public class Tracker
    {
        readonly List<ITrackingConfiguration> _configurations = new List<ITrackingConfiguration>();

        internal string StoreFolder { get; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jot");

        public TrackingConfiguration<T> Configure<T>()
        {
            var configuration = new TrackingConfiguration<T>(this);
            _configurations.Add(configuration);
            return configuration;
        }

        public void Track(object target)
        {
            foreach (var configuration in _configurations.Where(c => c.TargetType.IsInstanceOfType(target)))
            {
                configuration.Track(target);
            }
        }
    }

    interface ITrackingConfiguration
    {
        Type TargetType { get; }
        void Track(object target);
    }

    public class TrackingConfiguration<T> : ITrackingConfiguration
    {
        readonly Tracker _tracker;
        Func<T, string> _id;
        readonly List<PropertyInfo> _properties = new List<PropertyInfo>();
        readonly List<string> _persistEvents = new List<string>();

        internal TrackingConfiguration(Tracker tracker) => _tracker = tracker;

        public Type TargetType => typeof(T);

        public TrackingConfiguration<T> Id(Func<T, string> id)
        {
            _id = id;
            return this;
        }

        /// <summary>
        /// Takes the properties named in a projection such as w => new { w.Height, w.Width }.
        /// </summary>
        public TrackingConfiguration<T> Properties<TProjection>(Expression<Func<T, TProjection>> projection)
        {
            IEnumerable<Expression> arguments = projection.Body is NewExpression newExpression
                ? newExpression.Arguments
                : new[] { projection.Body };
            _properties.AddRange(arguments.OfType<MemberExpression>().Select(m => m.Member).OfType<PropertyInfo>());

            return this;
        }

        public TrackingConfiguration<T> PersistOn(string eventName)
        {
            _persistEvents.Add(eventName);
            return this;
        }

        string FileOf(T target) =>
            Path.Combine(_tracker.StoreFolder, $"{typeof(T).Name}_{_id?.Invoke(target)}.txt");

        void ITrackingConfiguration.Track(object target)
        {
            var typedTarget = (T)target;
            var file = FileOf(typedTarget);
            if (File.Exists(file))
            {
                foreach (var line in File.ReadAllLines(file))
                {
                    var separator = line.IndexOf('=');
                    var property = _properties.FirstOrDefault(p => p.Name == line.Substring(0, Math.Max(separator, 0)));
                    if (property == null)
                    {
                        continue;
                    }

                    var converter = TypeDescriptor.GetConverter(property.PropertyType);
                    property.SetValue(target, converter.ConvertFromInvariantString(line.Substring(separator + 1)));
                }
            }

            // Persisting is hooked only to events of the tracked object itself; Jot's PersistOn
            // also has an overload that takes another object as the event source.
            var handler = typeof(Persister).GetMethod(nameof(Persister.OnEvent));
            foreach (var eventName in _persistEvents)
            {
                var eventInfo = typeof(T).GetEvent(eventName);
                eventInfo.AddEventHandler(target,
                    Delegate.CreateDelegate(eventInfo.EventHandlerType, new Persister(this, typedTarget), handler));
            }
        }

        /// <summary>
        /// Saves Name=value lines of TypeDescriptor invariant strings to a text file per type and
        /// id; Jot's default store keeps the data as JSON instead.
        /// </summary>
        void Persist(T target)
        {
            Directory.CreateDirectory(_tracker.StoreFolder);
            File.WriteAllLines(FileOf(target), _properties.Select(p =>
                $"{p.Name}={TypeDescriptor.GetConverter(p.PropertyType).ConvertToInvariantString(p.GetValue(target))}"));
        }

        class Persister
        {
            readonly TrackingConfiguration<T> _configuration;
            readonly T _target;

            public Persister(TrackingConfiguration<T> configuration, T target)
            {
                _configuration = configuration;
                _target = target;
            }

            public void OnEvent(object sender, EventArgs e) => _configuration.Persist(_target);
        }
    }
}
