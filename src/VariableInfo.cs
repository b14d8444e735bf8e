/*
 * Describes a variable by name and type, plus an optional sample value that is either given
 * directly or produced later by a provider delegate. The SerializableString type is recorded as
 * string. Reading SampleValue returns any stored value. If there is none but a provider exists,
 * the read starts a background task that takes and clears the provider, stores its result and
 * raises SampleValueChangedEvent, while the current read still returns the old value.
 */
using System;
using System.Threading.Tasks;
using Seagull.Framework.Serialization;

namespace Seagull.Integrations
{
    public class VariableInfo
    {
        private object _sampleValue;
        private volatile Func<object> _sampleValueProvider;

        public event Action<string, object> SampleValueChangedEvent;

        /// <summary>
        /// Copies the name, type, sample and provider, but not the subscribers of
        /// SampleValueChangedEvent.
        /// </summary>
        public VariableInfo(VariableInfo variableInfo)
        {
            VariableName = variableInfo.VariableName;
            VariableType = variableInfo.VariableType;
            _sampleValue = variableInfo._sampleValue;
            _sampleValueProvider = variableInfo._sampleValueProvider;
        }

        public VariableInfo(string variableName, Type variableType, object sampleValue)
        {
            VariableName = variableName;
            VariableType = variableType == typeof(SerializableString) ? typeof(string) : variableType;
            _sampleValue = sampleValue.ToNonSerializableStringObject();
        }

        /// <summary>
        /// A variable with no sample value.
        /// </summary>
        public VariableInfo(string variableName, Type variableType)
            : this(variableName, variableType, (Func<object>)null)
        {
        }

        public VariableInfo(string variableName, Type variableType, Func<object> sampleValueProvider)
        {
            VariableName = variableName;
            VariableType = variableType == typeof(SerializableString) ? typeof(string) : variableType;
            _sampleValueProvider = sampleValueProvider;
        }

        public string VariableName { get; private set; }

        public Type VariableType { get; private set; }

        public object SampleValue
        {
            get
            {
                if (_sampleValue != null)
                {
                    return _sampleValue;
                }
                else if (_sampleValueProvider != null)
                {
                    // The task is not awaited, so the first read usually returns null and callers
                    // learn the value through SampleValueChangedEvent.
                    Task.Factory.StartNew(() =>
                    {
                        // Taking the provider and clearing the field stops later reads from
                        // starting further tasks once a task has reached this point.
                        var provider = _sampleValueProvider;
                        _sampleValueProvider = null;

                        // A provider that throws is swallowed, and because it was already cleared
                        // it is never retried, so the sample stays null.
                        try
                        {
                            if (provider != null)
                            {
                                object value = provider.Invoke().ToNonSerializableStringObject();
                                // Only set the value if the old and new value are not equal
                                if (_sampleValue != value)
                                {
                                    _sampleValue = value;
                                    // The event is raised on the background task's thread, not on
                                    // the thread that read SampleValue.
                                    if (SampleValueChangedEvent != null)
                                    {
                                        SampleValueChangedEvent(VariableName, value);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    });
                }
                return _sampleValue;
            }
        }
    }
}
