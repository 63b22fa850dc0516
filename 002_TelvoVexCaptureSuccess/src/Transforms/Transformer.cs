using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using TelvoVex.CaptureSuccess.Controls;
using PelvaZa.Config;

namespace TelvoVex.CaptureSuccess.Transforms
{
    /// <summary>
    /// Uses .net reflection to find the transforms for a given configuration object.
    /// </summary>
    public class Transformer
    {
        public int Count { get { return _transforms.Count; } }

        private List<ITransform> _transforms = new List<ITransform>();

        public Transformer()
        {
        }

        /// <summary>
        /// Collects types that implement ITransform directly or through inheritance, including
        /// abstract ones. Invoking the constructor of an abstract type would throw.
        /// </summary>
        public void AddTransformsFromAssembly(Assembly assembly)
        {
            // Add any classes implementing the type to the list to process 
            foreach (var t in
                    from t in assembly.GetTypes()
                    where t.GetInterfaces().Any(i => i == typeof(ITransform))
                    select t)
            {
                // ensure default constructor
                var con = t.GetConstructor(System.Type.EmptyTypes);
                if (con == null)
                {
                    // Types without a public parameterless constructor are logged and skipped, not
                    // treated as errors.
                    Trace.WriteLine(string.Format("ITransform does not have a default constructor: {0}", t.Name)); 
                    continue;
                }

                var transform = (ITransform)con.Invoke(null);
                AddTransform(transform);
            }
        }

        public void AddTransforms()
        {
            AddTransformsFromAssembly(Assembly.GetExecutingAssembly());
        }

        public void AddTransform(ITransform transform)
        {
            _transforms.Add(transform);
        }

        /// <summary>
        /// Execute each transform and collect the pages returned.  Return the pages collection.
        /// </summary>
        public IEnumerable<Page> Execute(Configuration config)
        {
            foreach (var transform in _transforms)
            {
                // A transform sees the configuration as earlier transforms left it. Order can
                // therefore change which checks succeed.
                if (!transform.IsNeededForConfig(config))
                {
                    continue;
                }

                Page page;
                transform.DoTransform(config, out page);
                if (page != null)
                {
                    yield return page;
                }
            }
        }

        /// <summary>
        /// Convenience function to apply all currently available transforms.
        /// </summary>
        public static IEnumerable<Page> ApplyTransforms(Configuration config)
        {
            var transformer = new Transformer();
            transformer.AddTransforms();
            return transformer.Execute(config);
        }
    }
}
