/*
 * Copies a DisplayPipelineAttributes through its own serialization. GetObjectData fills a
 * SerializationInfo, which is then passed to the type's non-public (SerializationInfo,
 * StreamingContext) constructor, found by reflection. If that constructor is missing, or any step
 * throws or yields null, the source object itself is returned. Callers can therefore get the same
 * instance back, and changes to it then affect the original.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using Rhino.Display;

namespace RhinoBanana.Adapters.Web.Views.Services.Capture.Styles
{
    internal static class DisplayPipelineAttributesCloneSupport
    {
        private const BindingFlags InstanceNonPublic = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// The constructor is looked up once, thread-safely, and a failed lookup is cached as null.
        /// </summary>
        private static readonly Lazy<ConstructorInfo> SerializationConstructor =
            new Lazy<ConstructorInfo>(() =>
            {
                try
                {
                    return typeof(DisplayPipelineAttributes).GetConstructor(
                        InstanceNonPublic,
                        binder: null,
                        types: new[] { typeof(SerializationInfo), typeof(StreamingContext) },
                        modifiers: null);
                }
                catch
                {
                    return null;
                }
            }, true);

        internal static DisplayPipelineAttributes Clone(DisplayPipelineAttributes source)
        {
            if (source == null)
            {
                return null;
            }

            try
            {
                ConstructorInfo ctor = SerializationConstructor.Value;
                if (ctor == null)
                {
                    return source;
                }

                var info = new SerializationInfo(
                    typeof(DisplayPipelineAttributes),
                    new FormatterConverter());
                // Both the GetObjectData call and the constructor call use the Clone streaming
                // context.
                source.GetObjectData(info, new StreamingContext(StreamingContextStates.Clone));
                var clone = ctor.Invoke(new object[]
                {
                    info,
                    new StreamingContext(StreamingContextStates.Clone)
                }) as DisplayPipelineAttributes;
                if (clone != null)
                {
                    return clone;
                }
            }
            catch
            {
            }

            return source;
        }
    }
}
