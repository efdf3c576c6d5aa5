#pragma warning disable 1591

namespace Brarovo.Front.Api.CcvPaymentPlugin.OrdersStorage
{
	using System.Data.Linq;
	using System.Data.Linq.Mapping;
	using System.Data;
	using System.Collections.Generic;
	using System.Linq.Expressions;
	using System.ComponentModel;
	using System;

	[global::System.Data.Linq.Mapping.TableAttribute()]
	public class CcvOrder : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private int _Id;
		
		private System.DateTime _DateTime;
		
		private int _OperationType;
		
		private bool _OperationCompleted;
		
		private System.Nullable<System.Guid> _OrderId;

		private System.Nullable<System.Guid> _PaymentItemId;

		private System.Nullable<System.Guid> _TransactionId;

		private System.Nullable<int> _OrderNumber;

        private System.Nullable<int> _FiskalNumber;

        private System.Nullable<decimal> _TransactionSum;

        private string _CvvId;

		private string _CvvApproveCode;

		private System.Nullable<System.DateTime> _CvvDateTime;

		private System.Nullable<int> _CvvStatus;

		private System.Nullable<int> _Session_id;
		
		private EntitySet<CvvEJournal> _CvvEJournal;
		
		private EntitySet<CvvJournal1> _CvvJournal1;
		
		private EntitySet<CvvJournal2> _CvvJournal2;
		
		private EntityRef<Sessions> _Sessions;
		
		private EntitySet<CvvPrinter1> _CvvPrinter1;
		
		private EntitySet<CvvPrinter2> _CvvPrinter2;
		
		public CcvOrder()
		{
			this._CvvEJournal = new EntitySet<CvvEJournal>(new Action<CvvEJournal>(this.attach_CvvEJournal), new Action<CvvEJournal>(this.detach_CvvEJournal));
			this._CvvJournal1 = new EntitySet<CvvJournal1>(new Action<CvvJournal1>(this.attach_CvvJournal1), new Action<CvvJournal1>(this.detach_CvvJournal1));
			this._CvvJournal2 = new EntitySet<CvvJournal2>(new Action<CvvJournal2>(this.attach_CvvJournal2), new Action<CvvJournal2>(this.detach_CvvJournal2));
			this._Sessions = default(EntityRef<Sessions>);
			this._CvvPrinter1 = new EntitySet<CvvPrinter1>(new Action<CvvPrinter1>(this.attach_CvvPrinter1), new Action<CvvPrinter1>(this.detach_CvvPrinter1));
			this._CvvPrinter2 = new EntitySet<CvvPrinter2>(new Action<CvvPrinter2>(this.attach_CvvPrinter2), new Action<CvvPrinter2>(this.detach_CvvPrinter2));
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Id", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int Id
		{
			get
			{
				return this._Id;
			}
			set
			{
				if ((this._Id != value))
				{
					this.SendPropertyChanging();
					this._Id = value;
					this.SendPropertyChanged("Id");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_DateTime", DbType="DateTime NOT NULL")]
		public System.DateTime DateTime
		{
			get
			{
				return this._DateTime;
			}
			set
			{
				if ((this._DateTime != value))
				{
					this.SendPropertyChanging();
					this._DateTime = value;
					this.SendPropertyChanged("DateTime");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OperationType", DbType="Int NOT NULL")]
		public int OperationType
		{
			get
			{
				return this._OperationType;
			}
			set
			{
				if ((this._OperationType != value))
				{
					this.SendPropertyChanging();
					this._OperationType = value;
					this.SendPropertyChanged("OperationType");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OperationCompleted", DbType="Bit NOT NULL")]
		public bool OperationCompleted
		{
			get
			{
				return this._OperationCompleted;
			}
			set
			{
				if ((this._OperationCompleted != value))
				{
					this.SendPropertyChanging();
					this._OperationCompleted = value;
					this.SendPropertyChanged("OperationCompleted");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OrderId", DbType="UniqueIdentifier")]
		public System.Nullable<System.Guid> OrderId
		{
			get
			{
				return this._OrderId;
			}
			set
			{
				if ((this._OrderId != value))
				{
					this.SendPropertyChanging();
					this._OrderId = value;
					this.SendPropertyChanged("OrderId");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PaymentItemId", DbType="UniqueIdentifier")]
		public System.Nullable<System.Guid> PaymentItemId
		{
			get
			{
				return this._PaymentItemId;
			}
			set
			{
				if ((this._PaymentItemId != value))
				{
					this.SendPropertyChanging();
					this._PaymentItemId = value;
					this.SendPropertyChanged("PaymentItemId");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_TransactionId", DbType="UniqueIdentifier")]
		public System.Nullable<System.Guid> TransactionId
		{
			get
			{
				return this._TransactionId;
			}
			set
			{
				if ((this._TransactionId != value))
				{
					this.SendPropertyChanging();
					this._TransactionId = value;
					this.SendPropertyChanged("TransactionId");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OrderNumber", DbType="Int")]
		public System.Nullable<int> OrderNumber
		{
			get
			{
				return this._OrderNumber;
			}
			set
			{
				if ((this._OrderNumber != value))
				{
					this.SendPropertyChanging();
					this._OrderNumber = value;
					this.SendPropertyChanged("OrderNumber");
				}
			}
		}
		
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_FiskalNumber", DbType="Int")]
        public System.Nullable<int> FiskalNumber
        {
            get
            {
                return this._FiskalNumber;
            }
            set
            {
                if ((this._FiskalNumber != value))
                {
                    this.SendPropertyChanging();
                    this._FiskalNumber = value;
                    this.SendPropertyChanged("FiskalNumber");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_TransactionSum", DbType="Decimal(29,4)")]
		public System.Nullable<decimal> TransactionSum
		{
			get
			{
				return this._TransactionSum;
			}
			set
			{
				if ((this._TransactionSum != value))
				{
					this.SendPropertyChanging();
					this._TransactionSum = value;
					this.SendPropertyChanged("TransactionSum");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CvvId", DbType="NVarChar(20)")]
		public string CvvId
		{
			get
			{
				return this._CvvId;
			}
			set
			{
				if ((this._CvvId != value))
				{
					this.SendPropertyChanging();
					this._CvvId = value;
					this.SendPropertyChanged("CvvId");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CvvApproveCode", DbType="NVarChar(10)")]
		public string CvvApproveCode
		{
			get
			{
				return this._CvvApproveCode;
			}
			set
			{
				if ((this._CvvApproveCode != value))
				{
					this.SendPropertyChanging();
					this._CvvApproveCode = value;
					this.SendPropertyChanged("CvvApproveCode");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CvvDateTime", DbType="DateTime")]
		public System.Nullable<System.DateTime> CvvDateTime
		{
			get
			{
				return this._CvvDateTime;
			}
			set
			{
				if ((this._CvvDateTime != value))
				{
					this.SendPropertyChanging();
					this._CvvDateTime = value;
					this.SendPropertyChanged("CvvDateTime");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CvvStatus", DbType="Int")]
		public System.Nullable<int> CvvStatus
		{
			get
			{
				return this._CvvStatus;
			}
			set
			{
				if ((this._CvvStatus != value))
				{
					this.SendPropertyChanging();
					this._CvvStatus = value;
					this.SendPropertyChanged("CvvStatus");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Name="session_id", Storage="_Session_id", DbType="Int")]
		public System.Nullable<int> Session_id
		{
			get
			{
				return this._Session_id;
			}
			set
			{
				if ((this._Session_id != value))
				{
					this.SendPropertyChanging();
					this._Session_id = value;
					this.SendPropertyChanged("Session_id");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="fk_ejournal_order_id", Storage="_CvvEJournal", ThisKey="Id", OtherKey="Order_id", DeleteRule="NO ACTION")]
		public EntitySet<CvvEJournal> CvvEJournal
		{
			get
			{
				return this._CvvEJournal;
			}
			set
			{
				this._CvvEJournal.Assign(value);
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="fk_journal1_order_id", Storage="_CvvJournal1", ThisKey="Id", OtherKey="Order_id", DeleteRule="NO ACTION")]
		public EntitySet<CvvJournal1> CvvJournal1
		{
			get
			{
				return this._CvvJournal1;
			}
			set
			{
				this._CvvJournal1.Assign(value);
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="fk_journal2_order_id", Storage="_CvvJournal2", ThisKey="Id", OtherKey="Order_id", DeleteRule="NO ACTION")]
		public EntitySet<CvvJournal2> CvvJournal2
		{
			get
			{
				return this._CvvJournal2;
			}
			set
			{
				this._CvvJournal2.Assign(value);
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="fk_Orders_session_id", Storage="_Sessions", ThisKey="Session_id", OtherKey="Id", IsForeignKey=true)]
		public Sessions Sessions
		{
			get
			{
				return this._Sessions.Entity;
			}
			set
			{
				Sessions previousValue = this._Sessions.Entity;
				if (((previousValue != value) 
							|| (this._Sessions.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						this._Sessions.Entity = null;
						previousValue.CcvOrder.Remove(this);
					}
					this._Sessions.Entity = value;
					if ((value != null))
					{
						value.CcvOrder.Add(this);
						this._Session_id = value.Id;
					}
					else
					{
						this._Session_id = default(Nullable<int>);
					}
					this.SendPropertyChanged("Sessions");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="fk_printer1_order_id", Storage="_CvvPrinter1", ThisKey="Id", OtherKey="Order_id", DeleteRule="NO ACTION")]
		public EntitySet<CvvPrinter1> CvvPrinter1
		{
			get
			{
				return this._CvvPrinter1;
			}
			set
			{
				this._CvvPrinter1.Assign(value);
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="fk_printer2_order_id", Storage="_CvvPrinter2", ThisKey="Id", OtherKey="Order_id", DeleteRule="NO ACTION")]
		public EntitySet<CvvPrinter2> CvvPrinter2
		{
			get
			{
				return this._CvvPrinter2;
			}
			set
			{
				this._CvvPrinter2.Assign(value);
			}
		}

        public event PropertyChangingEventHandler PropertyChanging;
		
		public event PropertyChangedEventHandler PropertyChanged;
		
		protected virtual void SendPropertyChanging()
		{
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}
		
		protected virtual void SendPropertyChanged(String propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		
		private void attach_CvvEJournal(CvvEJournal entity)
		{
			this.SendPropertyChanging();
			entity.CcvOrder = this;
		}
		
		private void detach_CvvEJournal(CvvEJournal entity)
		{
			this.SendPropertyChanging();
			entity.CcvOrder = null;
		}
		
		private void attach_CvvJournal1(CvvJournal1 entity)
		{
			this.SendPropertyChanging();
			entity.CcvOrder = this;
		}
		
		private void detach_CvvJournal1(CvvJournal1 entity)
		{
			this.SendPropertyChanging();
			entity.CcvOrder = null;
		}
		
		private void attach_CvvJournal2(CvvJournal2 entity)
		{
			this.SendPropertyChanging();
			entity.CcvOrder = this;
		}
		
		private void detach_CvvJournal2(CvvJournal2 entity)
		{
			this.SendPropertyChanging();
			entity.CcvOrder = null;
		}
		
		private void attach_CvvPrinter1(CvvPrinter1 entity)
		{
			this.SendPropertyChanging();
			entity.CcvOrder = this;
		}
		
		private void detach_CvvPrinter1(CvvPrinter1 entity)
		{
			this.SendPropertyChanging();
			entity.CcvOrder = null;
		}
		
		private void attach_CvvPrinter2(CvvPrinter2 entity)
		{
			this.SendPropertyChanging();
			entity.CcvOrder = this;
		}
		
		private void detach_CvvPrinter2(CvvPrinter2 entity)
		{
			this.SendPropertyChanging();
			entity.CcvOrder = null;
		}
	}
	
	[global::System.Data.Linq.Mapping.TableAttribute()]
	public class CvvEJournal : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private int _Id;
		
		private System.Data.Linq.Binary _Data;
		
		private System.Nullable<int> _Order_id;
		
		private EntityRef<CcvOrder> _CcvOrder;
		
		public CvvEJournal()
		{
			this._CcvOrder = default(EntityRef<CcvOrder>);
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Id", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int Id
		{
			get
			{
				return this._Id;
			}
			set
			{
				if ((this._Id != value))
				{
					this.SendPropertyChanging();
					this._Id = value;
					this.SendPropertyChanged("Id");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Data", DbType="Image", CanBeNull=true, UpdateCheck=UpdateCheck.Never)]
		public System.Data.Linq.Binary Data
		{
			get
			{
				return this._Data;
			}
			set
			{
				if ((this._Data != value))
				{
					this.SendPropertyChanging();
					this._Data = value;
					this.SendPropertyChanged("Data");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Name="order_id", Storage="_Order_id", DbType="Int")]
		public System.Nullable<int> Order_id
		{
			get
			{
				return this._Order_id;
			}
			set
			{
				if ((this._Order_id != value))
				{
					this.SendPropertyChanging();
					this._Order_id = value;
					this.SendPropertyChanged("Order_id");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="fk_ejournal_order_id", Storage="_CcvOrder", ThisKey="Order_id", OtherKey="Id", IsForeignKey=true)]
		public CcvOrder CcvOrder
		{
			get
			{
				return this._CcvOrder.Entity;
			}
			set
			{
				CcvOrder previousValue = this._CcvOrder.Entity;
				if (((previousValue != value) 
							|| (this._CcvOrder.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						this._CcvOrder.Entity = null;
						previousValue.CvvEJournal.Remove(this);
					}
					this._CcvOrder.Entity = value;
					if ((value != null))
					{
						value.CvvEJournal.Add(this);
						this._Order_id = value.Id;
					}
					else
					{
						this._Order_id = default(Nullable<int>);
					}
					this.SendPropertyChanged("CcvOrder");
				}
			}
		}

        public event PropertyChangingEventHandler PropertyChanging;
		
		public event PropertyChangedEventHandler PropertyChanged;
		
		protected virtual void SendPropertyChanging()
		{
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}
		
		protected virtual void SendPropertyChanged(String propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
	
	[global::System.Data.Linq.Mapping.TableAttribute()]
	public class CvvJournal1 : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private int _Id;
		
		private System.Data.Linq.Binary _Data;
		
		private System.Nullable<int> _Order_id;
		
		private EntityRef<CcvOrder> _CcvOrder;
		
		public CvvJournal1()
		{
			this._CcvOrder = default(EntityRef<CcvOrder>);
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Id", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int Id
		{
			get
			{
				return this._Id;
			}
			set
			{
				if ((this._Id != value))
				{
					this.SendPropertyChanging();
					this._Id = value;
					this.SendPropertyChanged("Id");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Data", DbType="Image", CanBeNull=true, UpdateCheck=UpdateCheck.Never)]
		public System.Data.Linq.Binary Data
		{
			get
			{
				return this._Data;
			}
			set
			{
				if ((this._Data != value))
				{
					this.SendPropertyChanging();
					this._Data = value;
					this.SendPropertyChanged("Data");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Name="order_id", Storage="_Order_id", DbType="Int")]
		public System.Nullable<int> Order_id
		{
			get
			{
				return this._Order_id;
			}
			set
			{
				if ((this._Order_id != value))
				{
					this.SendPropertyChanging();
					this._Order_id = value;
					this.SendPropertyChanged("Order_id");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="fk_journal1_order_id", Storage="_CcvOrder", ThisKey="Order_id", OtherKey="Id", IsForeignKey=true)]
		public CcvOrder CcvOrder
		{
			get
			{
				return this._CcvOrder.Entity;
			}
			set
			{
				CcvOrder previousValue = this._CcvOrder.Entity;
				if (((previousValue != value) 
							|| (this._CcvOrder.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						this._CcvOrder.Entity = null;
						previousValue.CvvJournal1.Remove(this);
					}
					this._CcvOrder.Entity = value;
					if ((value != null))
					{
						value.CvvJournal1.Add(this);
						this._Order_id = value.Id;
					}
					else
					{
						this._Order_id = default(Nullable<int>);
					}
					this.SendPropertyChanged("CcvOrder");
				}
			}
		}

        public event PropertyChangingEventHandler PropertyChanging;
		
		public event PropertyChangedEventHandler PropertyChanged;
		
		protected virtual void SendPropertyChanging()
		{
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}
		
		protected virtual void SendPropertyChanged(String propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
	
	[global::System.Data.Linq.Mapping.TableAttribute()]
	public class CvvJournal2 : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private int _Id;
		
		private System.Data.Linq.Binary _Data;
		
		private System.Nullable<int> _Order_id;
		
		private EntityRef<CcvOrder> _CcvOrder;
		
		public CvvJournal2()
		{
			this._CcvOrder = default(EntityRef<CcvOrder>);
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Id", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int Id
		{
			get
			{
				return this._Id;
			}
			set
			{
				if ((this._Id != value))
				{
					this.SendPropertyChanging();
					this._Id = value;
					this.SendPropertyChanged("Id");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Data", DbType="Image", CanBeNull=true, UpdateCheck=UpdateCheck.Never)]
		public System.Data.Linq.Binary Data
		{
			get
			{
				return this._Data;
			}
			set
			{
				if ((this._Data != value))
				{
					this.SendPropertyChanging();
					this._Data = value;
					this.SendPropertyChanged("Data");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Name="order_id", Storage="_Order_id", DbType="Int")]
		public System.Nullable<int> Order_id
		{
			get
			{
				return this._Order_id;
			}
			set
			{
				if ((this._Order_id != value))
				{
					this.SendPropertyChanging();
					this._Order_id = value;
					this.SendPropertyChanged("Order_id");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="fk_journal2_order_id", Storage="_CcvOrder", ThisKey="Order_id", OtherKey="Id", IsForeignKey=true)]
		public CcvOrder CcvOrder
		{
			get
			{
				return this._CcvOrder.Entity;
			}
			set
			{
				CcvOrder previousValue = this._CcvOrder.Entity;
				if (((previousValue != value) 
							|| (this._CcvOrder.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						this._CcvOrder.Entity = null;
						previousValue.CvvJournal2.Remove(this);
					}
					this._CcvOrder.Entity = value;
					if ((value != null))
					{
						value.CvvJournal2.Add(this);
						this._Order_id = value.Id;
					}
					else
					{
						this._Order_id = default(Nullable<int>);
					}
					this.SendPropertyChanged("CcvOrder");
				}
			}
		}

        public event PropertyChangingEventHandler PropertyChanging;
		
		public event PropertyChangedEventHandler PropertyChanged;
		
		protected virtual void SendPropertyChanging()
		{
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}
		
		protected virtual void SendPropertyChanged(String propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
	
	[global::System.Data.Linq.Mapping.TableAttribute()]
	public class CvvPrinter1 : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private int _Id;
		
		private System.Data.Linq.Binary _Data;
		
		private System.Nullable<int> _Order_id;
		
		private EntityRef<CcvOrder> _CcvOrder;
		
		public CvvPrinter1()
		{
			this._CcvOrder = default(EntityRef<CcvOrder>);
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Id", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int Id
		{
			get
			{
				return this._Id;
			}
			set
			{
				if ((this._Id != value))
				{
					this.SendPropertyChanging();
					this._Id = value;
					this.SendPropertyChanged("Id");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Data", DbType="Image", CanBeNull=true, UpdateCheck=UpdateCheck.Never)]
		public System.Data.Linq.Binary Data
		{
			get
			{
				return this._Data;
			}
			set
			{
				if ((this._Data != value))
				{
					this.SendPropertyChanging();
					this._Data = value;
					this.SendPropertyChanged("Data");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Name="order_id", Storage="_Order_id", DbType="Int")]
		public System.Nullable<int> Order_id
		{
			get
			{
				return this._Order_id;
			}
			set
			{
				if ((this._Order_id != value))
				{
					this.SendPropertyChanging();
					this._Order_id = value;
					this.SendPropertyChanged("Order_id");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="fk_printer1_order_id", Storage="_CcvOrder", ThisKey="Order_id", OtherKey="Id", IsForeignKey=true)]
		public CcvOrder CcvOrder
		{
			get
			{
				return this._CcvOrder.Entity;
			}
			set
			{
				CcvOrder previousValue = this._CcvOrder.Entity;
				if (((previousValue != value) 
							|| (this._CcvOrder.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						this._CcvOrder.Entity = null;
						previousValue.CvvPrinter1.Remove(this);
					}
					this._CcvOrder.Entity = value;
					if ((value != null))
					{
						value.CvvPrinter1.Add(this);
						this._Order_id = value.Id;
					}
					else
					{
						this._Order_id = default(Nullable<int>);
					}
					this.SendPropertyChanged("CcvOrder");
				}
			}
		}

        public event PropertyChangingEventHandler PropertyChanging;
		
		public event PropertyChangedEventHandler PropertyChanged;
		
		protected virtual void SendPropertyChanging()
		{
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}
		
		protected virtual void SendPropertyChanged(String propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
#pragma warning restore 1591
