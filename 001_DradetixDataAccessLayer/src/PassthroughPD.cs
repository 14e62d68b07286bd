/*
 * Describes a column whose value the row object supplies itself. Reads and writes are forwarded by
 * column name to an object that implements ISupportsPassthroughPD.
 */
using System;

namespace Dradetix.DataAccessLayer
{
    internal class PassthroughPD : PropertyDescriptorBase
    {
        protected internal PassthroughPD
            (string aPropertyName, Type aComponentType, Type aPropertyType)
            : base(aPropertyName, aComponentType, aPropertyType)
        { }

        public override object GetValue(object aTarget)
        {
            // Any other target type raises an exception naming its type.
            ISupportsPassthroughPD cpd = aTarget as ISupportsPassthroughPD;
            if (cpd == null)
                throw new Exception("Object " +
                    aTarget.GetType()?.ToString() +
                    " does not support passthrough PD");
            // The descriptor's own Name is the key passed to the object.
            return cpd.GetValue(Name);
        }


        public override void SetValue(object aTarget, object newValue)
        {
            ISupportsPassthroughPD cpd = aTarget as ISupportsPassthroughPD;
            if (cpd == null)
                throw new Exception("Object " +
                    aTarget.GetType()?.ToString() +
                    " does not support passthrough PD");
            // Writes use the same name key as reads.
            cpd.SetValue(Name, newValue);
        }
    }
}
