/*
 * Maps an archive database of sessions, orders and related tables with LINQ to SQL and keeps one
 * shared DataContext over it. CreateDB finds the file in the plugin's data storage folder and,
 * through DBBackUp, zips and deletes it when it is older than DaysToSaveBackups. It then opens the
 * singleton through GetInstance and creates the database if the file is absent. AddShiftInBackup
 * copies a session into the archive under a lock. The ExecuteDatabaseOperation overloads turn any
 * failure into one generic localized exception. The entity classes raise the change notifications
 * the context uses for tracking, and they keep both ends of each association in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#pragma warning disable 1591
namespace Brarovo.Front.Api.CcvPaymentPlugin.OrdersStorage {
	[global::System.Data.Linq.Mapping.TableAttribute()]
	public class CvvPrinter2 : INotifyPropertyChanging, INotifyPropertyChanged {
		
		/// <summary>
		/// One shared args object with an empty property name is raised before every change, so
		/// PropertyChanging handlers cannot tell which property is changing.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private int _Id;
		
		private System.Data.Linq.Binary _Data;
		
		private System.Nullable<int> _Order_id;
		
		private EntityRef<CcvOrder> _CcvOrder;
		
		public CvvPrinter2() {
			this._CcvOrder = default(EntityRef<CcvOrder>);
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Id", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int Id {
			get {
				return this._Id;
			}
			set {
				if ((this._Id != value)) {
					this.SendPropertyChanging();
					this._Id = value;
					this.SendPropertyChanged("Id");
				}
			}
		}
		
		/// <summary>
		/// UpdateCheck.Never keeps this binary column out of optimistic concurrency checks on
		/// update and delete.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Data", DbType="Image", CanBeNull=true, UpdateCheck=UpdateCheck.Never)]
		public System.Data.Linq.Binary Data {
			get {
				return this._Data;
			}
			set {
				if ((this._Data != value)) {
					this.SendPropertyChanging();
					this._Data = value;
					this.SendPropertyChanged("Data");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Name="order_id", Storage="_Order_id", DbType="Int")]
		public System.Nullable<int> Order_id {
			get {
				return this._Order_id;
			}
			set {
				if ((this._Order_id != value)) {
					this.SendPropertyChanging();
					this._Order_id = value;
					this.SendPropertyChanged("Order_id");
				}
			}
		}
		
		/// <summary>
		/// The setter keeps both sides consistent. The row leaves the old order's CvvPrinter2 set
		/// and joins the new one's, and Order_id is copied from the new order's Id or cleared for
		/// null. The HasLoadedOrAssignedValue test lets a first assignment run even when it equals
		/// the current value, such as null.
		/// </summary>
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="fk_printer2_order_id", Storage="_CcvOrder", ThisKey="Order_id", OtherKey="Id", IsForeignKey=true)]
		public CcvOrder CcvOrder {
			get {
				return this._CcvOrder.Entity;
			}
			set {
				CcvOrder previousValue = this._CcvOrder.Entity;
				if (((previousValue != value) 
							|| (this._CcvOrder.HasLoadedOrAssignedValue == false))) {
					this.SendPropertyChanging();
					if ((previousValue != null)) {
						this._CcvOrder.Entity = null;
						previousValue.CvvPrinter2.Remove(this);
					}
					this._CcvOrder.Entity = value;
					if ((value != null)) {
						value.CvvPrinter2.Add(this);
						this._Order_id = value.Id;
					}
					else {
						this._Order_id = default(Nullable<int>);
					}
					this.SendPropertyChanged("CcvOrder");
				}
			}
		}
		
		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void SendPropertyChanging() {
			if ((this.PropertyChanging != null)) {
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}

		protected virtual void SendPropertyChanged(String propertyName) {
			if ((this.PropertyChanged != null)) {
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
	
	[global::System.Data.Linq.Mapping.TableAttribute()]
	public class Sessions : INotifyPropertyChanging, INotifyPropertyChanged {
		
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private int _Id;
		
		private System.DateTime _OpenedDate;
		
		private System.Nullable<System.DateTime> _ClosedDate;
		
		private EntitySet<CcvOrder> _CcvOrder;
		
		public Sessions() {
			// The callbacks run when orders enter or leave the set, and they set or clear each
			// order's Sessions back reference so both sides agree.
			this._CcvOrder = new EntitySet<CcvOrder>(new Action<CcvOrder>(this.attach_CcvOrder), new Action<CcvOrder>(this.detach_CcvOrder));
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Id", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int Id {
			get {
				return this._Id;
			}
			set {
				if ((this._Id != value)) {
					this.SendPropertyChanging();
					this._Id = value;
					this.SendPropertyChanged("Id");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OpenedDate", DbType="DateTime NOT NULL")]
		public System.DateTime OpenedDate {
			get {
				return this._OpenedDate;
			}
			set {
				if ((this._OpenedDate != value)) {
					this.SendPropertyChanging();
					this._OpenedDate = value;
					this.SendPropertyChanged("OpenedDate");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ClosedDate", DbType="DateTime")]
		public System.Nullable<System.DateTime> ClosedDate {
			get {
				return this._ClosedDate;
			}
			set {
				if ((this._ClosedDate != value)) {
					this.SendPropertyChanging();
					this._ClosedDate = value;
					this.SendPropertyChanged("ClosedDate");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="fk_Orders_session_id", Storage="_CcvOrder", ThisKey="Id", OtherKey="Session_id", DeleteRule="NO ACTION")]
		public EntitySet<CcvOrder> CcvOrder {
			get {
				return this._CcvOrder;
			}
			set {
				// Assign replaces the set's contents, so removed orders pass through
				// detach_CcvOrder and added ones through attach_CcvOrder.
				this._CcvOrder.Assign(value);
			}
		}
		
		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void SendPropertyChanging() {
			if ((this.PropertyChanging != null)) {
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}

		protected virtual void SendPropertyChanged(String propertyName) {
			if ((this.PropertyChanged != null)) {
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		private void attach_CcvOrder(CcvOrder entity) {
			this.SendPropertyChanging();
			entity.Sessions = this;
		}
		
		private void detach_CcvOrder(CcvOrder entity) {
			this.SendPropertyChanging();
			entity.Sessions = null;
		}
	}
	public class CcvOrderContextArchive : DataContext {
		private static MappingSource mappingSource = new AttributeMappingSource();
		/// <summary>
		/// The database version is part of the file name, so a different VersionDB opens or creates
		/// a separate file.
		/// </summary>
		private static readonly string dbName = $"CcvOrder_Archive_{PluginHelpers.VersionDB}.sdf";
		private const string ZipFileExtension = ".zip";
		public const int DaysToSaveBackups = 365;
		private static readonly object _lock = new object();
		private static volatile CcvOrderContextArchive _instance;
		/// <summary>
		/// Ignoring reference loops lets a session be serialized even though its orders point back
		/// to it through Sessions.
		/// </summary>
		JsonSerializerSettings settings = new JsonSerializerSettings {ReferenceLoopHandling = ReferenceLoopHandling.Ignore};
		private static ILog Log => PluginContext.Log;
		public static string DatabaseFileFullPath { get; private set; }
		/// <summary>
		/// This lock belongs to each context object and serializes operations run through either
		/// ExecuteDatabaseOperation overload on that object.
		/// </summary>
		private object lockShiftControlDBContext = new object();
		
		#region public system methods \ funcions
		
		public CcvOrderContextArchive(string connection) : 
				base(connection, mappingSource) {
		}

		public CcvOrderContextArchive(IDbConnection connection) :
				base(connection, mappingSource) {
		}

		public CcvOrderContextArchive(string connection, MappingSource mappingSource) : 
				base(connection, mappingSource) {
		}
		
		public CcvOrderContextArchive(IDbConnection connection, MappingSource mappingSource) : 
				base(connection, mappingSource) {
		}

		public Table<CcvOrder> CcvOrder {
			get {
				return this.GetTable<CcvOrder>();
			}
		}
		
		public Table<CvvEJournal> CvvEJournal {
			get {
				return this.GetTable<CvvEJournal>();
			}
		}
		
		public Table<CvvJournal1> CvvJournal1 {
			get {
				return this.GetTable<CvvJournal1>();
			}
		}
		
		public Table<CvvJournal2> CvvJournal2 {
			get {
				return this.GetTable<CvvJournal2>();
			}
		}
		
		public Table<CvvPrinter1> CvvPrinter1 {
			get {
				return this.GetTable<CvvPrinter1>();
			}
		}
		
		public Table<CvvPrinter2> CvvPrinter2 {
			get {
				return this.GetTable<CvvPrinter2>();
			}
		}
		
		public Table<Sessions> Sessions {
			get {
				return this.GetTable<Sessions>();
			}
		}
		
		#endregion
		
		#region write methods
		
		/// <summary>
		/// Initialize DB - create and configure database
		/// </summary>
		public static void CreateDB(){
			// use local DB in front storage folder
			string folderPath = PluginContext.Integration.GetDataStorageDirectoryPath();
			System.IO.Directory.CreateDirectory(folderPath);
			DatabaseFileFullPath = System.IO.Path.Combine(folderPath, dbName);
			// The age check runs before the singleton is opened. If the old file has been archived
			// and deleted by then, DatabaseExists below is false and an empty database is created.
			DBBackUp(DatabaseFileFullPath);
			PluginContext.Log.Info("Database path : " + DatabaseFileFullPath);

			// These SQL Server Compact settings cap the file at 2048 MB, make lock waits time out
			// after 300000 ms (five minutes) and flush committed changes every second. GetInstance
			// ignores this string when the singleton already exists.
			PluginHelpers.CcvBackup = GetInstance("Persist Security Info = False; Data Source = \"" + DatabaseFileFullPath + "\"; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1");
			try {
				// Any failure here, including the existence check, is rethrown as
				// CannotCreateEntityException carrying only the message.
				if (!PluginHelpers.CcvBackup.DatabaseExists()) {
					PluginHelpers.CcvBackup.CreateDatabase();
					PluginHelpers.CcvBackup.SubmitChanges();
					PluginContext.Log.Info($"Database {dbName} v.{PluginHelpers.VersionDB} not found and created successful.");
				}
				PluginContext.Log.Info("Database found. Connection successful.");
			} catch (System.Exception e) {
				throw new Exceptions.CannotCreateEntityException(e.Message);
			}
		}

		/// <summary>
		/// If database is older then XX days - then make backup of this database and create empty new one 
		/// </summary>
		/// <param name="databaseFileFullPath"></param>
		private static void DBBackUp(string databaseFileFullPath){
			Extensions.WatchTimer(() => {
				if (File.Exists(databaseFileFullPath)) {
					// The creation time keeps its time of day. A file created 366 days ago at
					// 10:00 passes yesterday's 10:00 against today's midnight and is archived. One
					// created 365 days ago at 10:00 reaches today's 10:00 and is kept.
					if (File.GetCreationTime(databaseFileFullPath).AddDays(DaysToSaveBackups) < DateTime.Now.Date) {
						PluginContext.Log.Info("Backup needed");
						try {
							var databaseFileName = Path.GetFileName(databaseFileFullPath); // only name
							// The archive name is the database name without its extension, an
							// underscore, today's yyyyMMdd and .zip, and it sits in the same
							// folder. It holds the .sdf file under its own name.
							var archiveFileName = Path.GetFileNameWithoutExtension(databaseFileFullPath) + "_" + DateTime.Now.ToString("yyyyMMdd") + ZipFileExtension;
							var directoryPath = Path.GetDirectoryName(databaseFileFullPath);
							PluginContext.Log.Info("Backup oldest database to " + archiveFileName + "...");
							using (ZipArchive archive = ZipFile.Open(Path.Combine(directoryPath, archiveFileName), ZipArchiveMode.Create)) {
								archive.CreateEntryFromFile(databaseFileFullPath, databaseFileName);
							}
							// The file is deleted only after the zip is written. If zipping
							// throws, for example because today's archive already exists, the
							// error is logged and the file stays.
							File.Delete(databaseFileFullPath);
						} catch (Exception ex) {
							PluginContext.Log.Error("DBBackUp", ex);
						}
					}
				}
			});
		}

		#region Shifts
		/// <summary>
		/// Null input, or JSON that deserializes to null, ends the operation without writing.
		/// </summary>
		public void AddShiftInBackup(Sessions sessions) {
			ExecuteDatabaseOperation(() => {
				if (sessions == null) {
					return;
				}
				
				// The JSON round trip yields a new Sessions object that the archive context does
				// not track yet. Because Id is database-generated, the inserted row gets a new Id
				// from the archive. The insert goes through _instance, whatever object the method
				// is called on.
				var serializedShift = JsonConvert.SerializeObject(sessions, settings);
				var deserialized = JsonConvert.DeserializeObject<Sessions>(serializedShift);

				if (deserialized == null) {
					return;
				}

				_instance.Sessions.InsertOnSubmit(deserialized);
				_instance.SubmitChanges();
			});
		}
		#endregion

		/// <summary>
		/// Before running func, this overload reloads the CcvOrder rows with
		/// OverwriteCurrentValues, so tracked orders match the database. Exceptions are logged and
		/// replaced by a generic exception with the localized ErrorInLocalDataBase text; the
		/// original exception is not kept as the inner exception.
		/// </summary>
		public T ExecuteDatabaseOperation<T>(Func<T> func) {
			try {
				lock (lockShiftControlDBContext) {
					_instance.Refresh(RefreshMode.OverwriteCurrentValues, CcvOrder);
					return func.Invoke();
				}
			} catch (Exception ex) {
				Log.ErrorFormat("Database operation failed: {0}", ex.Message);
				throw new Exception(Resources.Language.ErrorInLocalDataBase);
			}
		}

		/// <summary>
		/// Uses the same locking and error wrapping as the generic overload, but skips the CcvOrder
		/// refresh.
		/// </summary>
		public void ExecuteDatabaseOperation(Action action) {
			try {
				lock (lockShiftControlDBContext) {
					action.Invoke();
				}
			} catch (Exception ex) {
				Log.ErrorFormat("Database operation failed: {0}", ex.Message);
				throw new Exception(Resources.Language.ErrorInLocalDataBase);
			}
		}

		#endregion
		
		#region Instances
		
		/// <summary>
		/// Create 1 instance for connection for whole app
		/// </summary>
		/// <param name="connection"></param>
		/// <returns></returns>
		public static CcvOrderContextArchive GetInstance(string connection) {
			// The volatile field is read without the lock on the usual path, and the second check
			// inside the lock stops two threads that both saw null from each creating an instance.
			// Only the first caller's connection string is ever used.
			if (_instance == null) {
				lock (_lock) {
					if (_instance == null) {
						_instance = new CcvOrderContextArchive(connection);
					}
				}
			}
			return _instance;
		}
		
		#endregion
	}
}
