using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;

namespace Dradetix.DataAccessLayer
{
    #region [ChangeLogCollectionBase]
    /// <summary>
    /// This class is a wrapper for a class and changes the generic behavior of the object.
    /// In this Derived class, the IList Interface is no longer used for its anonymous
    /// behavior.
    /// </summary>
    [Serializable()]
    public abstract class ChangeLogCollectionBase : DataSourceProxy
    {
        #region Protected Members
        /// <summary>
        /// This member returns a reference to the typesafe or base IList
        /// interface
        /// The setter sets the inner list reference to use.
        /// </summary>
        protected IList InnerList
        {
            get
            {
                return this;
            }
            set
            {
                SetList(value);
            }
        }
        #endregion

        ArrayList mInnerList = new ArrayList();
    }
    #endregion

    #region [ManagerBase]
    /// <summary>
    /// Class that uses a borrowed List interface for custom collection
    /// implementation.
    /// </summary>
    [Serializable]
    public abstract class ManagerBase : ChangeLogCollectionBase
    {
        #region Protected Members
        /// <summary>Returns the internal ObjectDataView.</summary>
        /// <returns>The internal ObjectDataView.</returns>
        protected ObjectDataView View
        {
            get
            {
                return mView;
            }
        }
        #endregion

        #region Public Members

        /// <summary>
        /// Allows full clean up
        /// </summary>
        public void Dispose()
        {
            CanRemove = false;
            CanAdd = false;
        }

        #endregion

        #region Private Members
        ObjectDataView mView;
        RowActionEventHandler mAddHandler;
        RowActionEventHandler mRemoveHandler;
        bool mCanAdd = true;
        bool mCanRemove = true;
        ICollection mSource = null;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructs the class without a source.
        /// </summary>
        protected ManagerBase()
        {
            mAddHandler = new RowActionEventHandler(InternalAdd);
            mRemoveHandler = new RowActionEventHandler(InternalRemove);
        }

        /// <summary>
        /// Constructs the class with the IObjectCollection that it represents.
        /// </summary>
        /// <param name="source">Source</param>
        protected ManagerBase(ICollection source)
            : this(source, null, true, true)
        {
        }

        /// <summary>
        /// Constructs the class with the IObjectCollection that it represents.
        /// </summary>
        /// <param name="source">Source</param>
        /// <param name="expression"></param>
        protected ManagerBase(ICollection source, IFilterExpression expression)
            : this(source, expression, true, true)
        {
        }


        /// <summary>
        /// Constructs the class with the IObjectCollection that it represents.
        /// </summary>
        /// <param name="source">Source</param>
        /// <param name="expression"></param>
        /// <param name="canAdd"></param>
        /// <param name="canRemove"></param>
        protected ManagerBase(ICollection source, IFilterExpression expression, bool canAdd, bool canRemove)
            : this()
        {
            mSource = source;
            mView = new ObjectDataView();
            mView.DataSource = (IBindingList)source;
            Expression = expression;
            CanAdd = canAdd;
            CanRemove = canRemove;
            SetList(mView);
        }

        void InternalAdd(object sender, RowActionEventArgs e)
        {
            e.Row = InternalAdd();
            mView.Add(e.Row);
        }
        void InternalRemove(object sender, RowActionEventArgs e)
        {
            InternalRemove(e.Row);
        }

        protected virtual object InternalAdd()
        {
            throw new Exception("You must override the InternalAdd function is CanAdd is set to true");
        }

        protected virtual void InternalRemove(object target)
        {
        }

        /// <summary>
        /// Use to add a default item to the collection.
        /// </summary>
        /// <returns>A value representing the newly added item.</returns>
        public virtual object Add()
        {
            object o = InternalAdd();
            mView.Add(o);
            return o;
        }

        /// <summary>
        /// The filter applied to the internal view.
        /// </summary>
        public IFilterExpression Expression
        {
            set
            {
                mView.Filter = value;
            }
            get
            {
                return mView.Filter;
            }
        }

        /// <summary>
        /// If true, calling Add() will call the InternalAdd member to be overriden
        /// by the client
        /// This is set to true by default on the constructor
        /// </summary>
        public bool CanAdd
        {
            get
            {
                return mCanAdd;
            }
            set
            {
                mCanAdd = value;
                if (mCanAdd)
                {
                    this.mView.AddHandler -= mAddHandler;
                    this.mView.AddHandler += mAddHandler;
                }
                else
                {
                    this.mView.AddHandler -= mAddHandler;
                }

            }
        }

        /// <summary>
        /// If true, calling Remove() will call the InternalRemove member to be overriden
        /// by the client
        /// This is set to true by default on the constructor
        /// </summary>
        public bool CanRemove
        {
            get
            {
                return mCanRemove;
            }
            set
            {
                mCanRemove = value;
                if (mCanRemove)
                {
                    this.mView.RemoveHandler -= this.mRemoveHandler;
                    this.mView.RemoveHandler += this.mRemoveHandler;
                }
                else
                {
                    this.mView.RemoveHandler -= this.mRemoveHandler;
                }
            }
        }

        /// <summary>
        /// Returns the source of this list
        /// </summary>
        public ICollection Source
        {
            get
            {
                return mSource;
            }
            set
            {
                IFilterExpression expression = mView == null ? null : mView.Filter;
                mSource = value;
                mView = new ObjectDataView();
                mView.DataSource = (IBindingList)mSource;
                Expression = expression;
                CanAdd = mCanAdd;
                CanRemove = mCanRemove;
                SetList(mView);
            }
        }

        /// <summary>
        /// Sorts the contents of the list
        /// </summary>
        /// <param name="fieldName">Comma delimited field names with optional desc statement</param>
        public virtual void Sort(string fieldName)
        {
            RemoveSort();
            string[] strSortField = fieldName.Split(',', StringSplitOptions.TrimEntries);
            // the view puts each field applied before the fields applied earlier, so the last field goes first
            for (int x = strSortField.Length - 1; x >= 0; x--)
            {
                ListSortDirection sortDirection = ListSortDirection.Ascending;
                if (strSortField[x].ToLower().LastIndexOf(" desc") >= 0)
                {
                    sortDirection = ListSortDirection.Descending;
                    strSortField[x] = strSortField[x].Substring(0, strSortField[x].Length - 5);
                }

                PropertyDescriptor pd = ((ITypedList)this).GetItemProperties(null).Find(strSortField[x], false);
                if (pd == null)
                    throw new Exception("Could not sort by field " + strSortField[x] + " b/c it is not a property of this collection");

                foreach (object o in this)
                {
                    try
                    {
                        object temp = pd.GetValue(o);
                    }
                    catch
                    {
                        Trace.WriteLine("Property descriptor blows up on object " + o.ToString());
                    }
                }
                ApplySort(pd, sortDirection);
            }

        }


        public bool IsViewActive
        {
            get
            {
                return mView.IsViewActive;
            }
            set
            {
                mView.IsViewActive = value;
            }
        }

        public virtual object Find(string name, object val)
        {
            return View.Find(name, val);
        }
        #endregion
    }
    #endregion

    public delegate void RowActionEventHandler(object sender, RowActionEventArgs e);

    public class RowActionEventArgs : EventArgs
    {
        private object mRow;

        public RowActionEventArgs()
        {
            mRow = null;
        }

        public RowActionEventArgs(object row)
        {
            mRow = row;
        }

        public object Row
        {
            get
            {
                return mRow;
            }

            set
            {
                mRow = value;
            }
        }
    }
}
