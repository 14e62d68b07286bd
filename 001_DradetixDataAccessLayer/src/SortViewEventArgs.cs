/*
 * Carries the descriptor a view is being sorted by to SortViewEventHandler subscribers, and lets a
 * handler supply its own comparer through CompareClass.
 */
namespace Dradetix.DataAccessLayer
{
    using System;
    using System.ComponentModel;
    using System.Collections;

    public delegate void SortViewEventHandler(object sender, SortViewEventArgs e);

    [Serializable]
    public class SortViewEventArgs : EventArgs
    {
        private PropertyDescriptor mProperty;
        /// <summary>
        /// Stays null unless a handler assigns a comparer.
        /// </summary>
        private IComparer mCompareClass = null;

        internal SortViewEventArgs(PropertyDescriptor descriptor)
        {
            mProperty = descriptor;
        }

        public IComparer CompareClass
        {
            get { return mCompareClass; }
            set { mCompareClass = value; }
        }

        public PropertyDescriptor Property
        {
            get { return mProperty; }
        }

        public string FieldName
        {
            get { return mProperty.Name; }
        }
    }
}
