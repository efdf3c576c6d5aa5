/*
 * Keeps a local SQL Server Compact file of card-payment operations for a LINQ to SQL data context.
 * Each operation is a CcvOrder row owned by a Sessions row, with e-journal, journal and printer
 * XML stored as UTF-8 byte blobs in child tables. CreateDB builds the file path, creates the
 * shared instance through GetInstance and creates the database if it is missing. Operation methods
 * read and write through the static _instance rather than this. Each one runs inside
 * ExecuteDatabaseOperation, which holds a per-context lock, logs any exception and rethrows it as
 * one generic localized error.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Brarovo.Front.Api.CcvPaymentPlugin;

namespace Brarovo.Front.Api.CcvPaymentPlugin.OrdersStorage
{
    public class CcvOrderContext : DataContext
    {
        /// <summary>
        /// The two constructors that take no mapping source use the static attribute-based
        /// mappingSource, so entity mapping comes from attributes on the entity classes.
        /// </summary>
        public CcvOrderContext(string connection) :
            base(connection, mappingSource)
        {
        }

		public CcvOrderContext(IDbConnection connection) :
			base(connection, mappingSource)
		{
		}

		public CcvOrderContext(string connection, MappingSource mappingSource) :
            base(connection, mappingSource)
        {
        }

		public CcvOrderContext(IDbConnection connection, MappingSource mappingSource) :
			base(connection, mappingSource)
		{
		}

		#region Свойства

		/// <summary>
		/// Each property returns the context's table for one mapped entity type; queries on it run
		/// against the database when enumerated.
		/// </summary>
		public Table<CcvOrder> CcvOrder
		{
			get
			{
				return this.GetTable<CcvOrder>();
			}
		}

		public Table<CvvEJournal> CvvEJournal
		{
			get
			{
				return this.GetTable<CvvEJournal>();
			}
		}

		public Table<CvvJournal1> CvvJournal1
		{
			get
			{
				return this.GetTable<CvvJournal1>();
			}
		}

		public Table<CvvJournal2> CvvJournal2
		{
			get
			{
				return this.GetTable<CvvJournal2>();
			}
		}

		public Table<CvvPrinter1> CvvPrinter1
		{
			get
			{
				return this.GetTable<CvvPrinter1>();
			}
		}

		public Table<CvvPrinter2> CvvPrinter2
		{
			get
			{
				return this.GetTable<CvvPrinter2>();
			}
		}

		public Table<Sessions> Sessions
		{
			get
			{
				return this.GetTable<Sessions>();
			}
		}

		#endregion

		private static MappingSource mappingSource = new AttributeMappingSource();
		/// <summary>
		/// The file name embeds PluginHelpers.VersionDB, so a change of that value makes CreateDB
		/// open or create a different file instead of the old one.
		/// </summary>
		private static readonly string dbName = @"CcvOrder_" + PluginHelpers.VersionDB + ".sdf";
        /// <summary>
        /// Set only by CreateDB; it stays null until CreateDB has run.
        /// </summary>
        public static string DatabaseFileFullPath { get; private set; }

        /// <summary>
        /// Volatile so the double-checked test in GetInstance sees a fully constructed context that
        /// another thread published.
        /// </summary>
        private static volatile CcvOrderContext _instance;
        private static readonly object _lock = new object();
        /// <summary>
        /// Serializes every ExecuteDatabaseOperation call made on this context; nested calls on the
        /// same thread re-enter it, since Monitor locks are reentrant.
        /// </summary>
        private object lockShiftControlDBContext = new object();

        /// <summary>
        /// Double-checked singleton: the connection string is used only by the first call, and
        /// later calls return the existing context whatever they pass.
        /// </summary>
        public static CcvOrderContext GetInstance(string connection)
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new CcvOrderContext(connection);
                }
            }

            return _instance;
        }

		#region Инициализация БД и подключения

		public static void CreateDB()
		{
			string folder = PluginContext.Integration.GetDataStorageDirectoryPath();
			System.IO.Directory.CreateDirectory(folder);
			DatabaseFileFullPath = System.IO.Path.Combine(folder, dbName);

			PluginContext.Log.Info(@"Database path : " + DatabaseFileFullPath);

            // The connection string sets a maximum database size of 2048 MB, a default lock
            // timeout of 300000 ms (five minutes) and a one-second flush interval. The same
            // instance is also stored in PluginHelpers.CcvContext.
            var dbcontext = PluginHelpers.CcvContext = GetInstance(@"Persist Security Info = False; Data Source = """ + DatabaseFileFullPath + @"""; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1");

			try
			{
				if (!dbcontext.DatabaseExists())
				{
					// Создаем базу если ее нет
					dbcontext.CreateDatabase();
					dbcontext.SubmitChanges();
					PluginContext.Log.Info("Database " + dbName+" v."+ PluginHelpers.VersionDB + " not found and created successful.");
				}

				PluginContext.Log.Info("Database found. Connection successful.");
				return;
			}
			catch (Exception e)
			{
                // Any failure while checking or creating the database surfaces as
                // CannotCreateEntityException carrying only the original message.
                throw new Exceptions.CannotCreateEntityException(e.Message);
			}

		}

		/// <summary>
		/// Queues deletion of every row in all seven tables and commits them in one SubmitChanges,
		/// which runs in a single transaction when none is open.
		/// </summary>
		public void CleanShift()
		{
			ExecuteDatabaseOperation(() =>
			{

				_instance.CvvEJournal.DeleteAllOnSubmit(_instance.CvvEJournal);
				_instance.CvvPrinter1.DeleteAllOnSubmit(_instance.CvvPrinter1);
				_instance.CvvPrinter2.DeleteAllOnSubmit(_instance.CvvPrinter2);
				_instance.CvvJournal1.DeleteAllOnSubmit(_instance.CvvJournal1);
				_instance.CvvJournal2.DeleteAllOnSubmit(_instance.CvvJournal2);
				_instance.CcvOrder.DeleteAllOnSubmit(_instance.CcvOrder);
				_instance.Sessions.DeleteAllOnSubmit(_instance.Sessions);

				_instance.SubmitChanges();
			});
		}

		#endregion
		#region Операции с БД

		/// <summary>
		/// Получение текущей открытой сессии
		/// (если не найдена, то создается новая)
		/// </summary>
		public Sessions GetOpenedSession()
		{
			// First takes the newest session without a ClosedDate. If none exists, it falls back
			// to the session with the highest Id and reuses it even when closed, as long as it has
			// orders. Example: if the last session is closed and holds 3 orders, that closed
			// session is returned. If there are no sessions, or the last one has no orders, a new
			// session is opened.
			return ExecuteDatabaseOperation(() =>
			{
				Sessions session = _instance.Sessions.OrderByDescending(x => x.OpenedDate)
					.FirstOrDefault(z => z.ClosedDate == null);

				if (session == null)
				{
					session = _instance.Sessions.OrderByDescending(x => x.Id).FirstOrDefault();
					if (session == null || session.CcvOrder == null || session.CcvOrder.Any() == false)
						return OpenSession();
				}

				return session;
			});
		}

		public Sessions OpenSession()
		{
			return ExecuteDatabaseOperation(() =>
			{
				_instance.Sessions.InsertOnSubmit(new Sessions() { OpenedDate = DateTime.Now });
				_instance.SubmitChanges();

				// Re-reads through GetOpenedSession so the returned session is the newly committed
				// one. This nested call takes the same lock again on the same thread.
				return GetOpenedSession();
			});
		}

		public bool FindAuthCodeInCurrentSession(string authCode)
		{
			return ExecuteDatabaseOperation(() =>
			{
				var session = GetOpenedSession();
				// A null approve code counts as an empty string, so an empty authCode matches any
				// order in the session that has no code.
				return session.CcvOrder.FirstOrDefault(a => (a?.CvvApproveCode ?? string.Empty).Equals(authCode)) != null;
			});
		}

		public void CloseSession()
		{
			ExecuteDatabaseOperation(() =>
			{
				// If no session is open, GetOpenedSession either creates one, which is then closed
				// at once, or returns the latest closed session, whose ClosedDate is then
				// overwritten.
				var session = GetOpenedSession();
				session.ClosedDate = DateTime.Now;
				_instance.SubmitChanges();
			});
		}

		/// <summary>
		/// Получить товарные чеки за дату
		/// </summary>
		public List<CcvOrder> GetChequesByDate(DateTime datetime)
		{
			// Only the date part of each row's CvvDateTime is compared, so the argument must be a
			// midnight value; for example, 10:30 on a given day matches nothing.
			return ExecuteDatabaseOperation(() =>
				_instance.CcvOrder.Where(x => x.CvvDateTime.Value.Date == datetime).ToList());
		}

        /// <summary>
        /// Получить платежи по номеру заказа
        /// </summary>
        public List<CcvPaymentClass> GetChequesByNumber(int crNumber)
        {
            // Only rows with a date are read, so operations saved without transaction info are
            // left out. The method returns null rather than an empty list when nothing matches.
            return ExecuteDatabaseOperation(() =>
            {
                var result = new List<CcvPaymentClass>();
                var cheques = _instance.CcvOrder.Where(x => x.OrderNumber == crNumber && x.CvvDateTime != null);
                if (cheques == null) return null;

                if (!cheques.Any()) return null;

                foreach (var cheque in cheques)
                {
                    var payment = new CcvPaymentClass() {
                        CardServiceResponse = new CcvWorker.Xsd.CardServiceResponse() { RequestType = (CcvWorker.Xsd.EnumRequestType)cheque.OperationType },
                        IsDonation = cheque.FiskalNumber ?? 0,
                        Sum = cheque.TransactionSum ?? 0
                    };

                    // Each blob is decoded from the first attached row only. A missing row makes
                    // GetString receive null and throw, and malformed XML also throws. Either
                    // failure is caught here, leaving just that field null while the payment is
                    // still returned.
                    try
                    {
                        payment.Printer1 = Encoding.UTF8.GetString(cheque.CvvPrinter1.FirstOrDefault()?.Data.ToArray()).FromXml<System.Xml.Linq.XElement>();
                    }
                    catch
                    {
                        payment.Printer1 = null;
                    }
                    try
                    {
                        payment.Printer2 = Encoding.UTF8.GetString(cheque.CvvPrinter2.FirstOrDefault()?.Data.ToArray()).FromXml<System.Xml.Linq.XElement>();
                    }
                    catch
                    {
                        payment.Printer2 = null;
                    }

                    try
                    {
                        payment.Journal1 = Encoding.UTF8.GetString(cheque.CvvJournal1.FirstOrDefault()?.Data.ToArray()).FromXml<System.Xml.Linq.XElement>();
                    }
                    catch
                    {
                        payment.Journal1 = null;
                    }
                    try
                    {
                        payment.Journal2 = Encoding.UTF8.GetString(cheque.CvvJournal2.FirstOrDefault()?.Data.ToArray()).FromXml<System.Xml.Linq.XElement>();
                    }
                    catch
                    {
                        payment.Journal2 = null;
                    }

                    result.Add(payment);
                }
                return result;
            });
		}

        /// <summary>
        /// Обновляем выданный номер фискального документа при печать в фискальном регистраторе
        /// </summary>
        public void UpdateFiscalNumber(Guid orderId, int CrNumber)
        {
            ExecuteDatabaseOperation(() =>
            {
                // Every row with this OrderId gets the number; when there are none, nothing is
                // submitted.
                var orders = _instance.CcvOrder.Where(x => x.OrderId == orderId);
                if (orders != null && orders.Any())
                {
                    orders.ToList().ForEach(o => o.FiskalNumber = CrNumber);
                    _instance.SubmitChanges();
                }
            });
        }

        /// <summary>
        /// Сохранение в БД отработанной операции оплаты
        /// </summary>
        public void SaveOperation(Front.Api.Data.Orders.IOrder order, CcvPaymentClass cvvPaymentClass)
        {
			PluginContext.Log.Debug("SaveOperation");
			PluginContext.Log.Debug(cvvPaymentClass, "SaveOperation");

			// The exceptions thrown inside reach the caller only as ErrorInLocalDataBase; their
			// own messages appear only in the log.
			ExecuteDatabaseOperation(() =>
            {
                if (cvvPaymentClass == null)
                {
                    throw new Exception(Resources.Language.NoDataFromPinPadToLocalDb);
                }

                // When an order has several operation rows, only the most recently inserted one
                // (highest Id) is completed.
                var cvvOrder = _instance.CcvOrder.OrderByDescending(x => x.Id).FirstOrDefault(o => o.OrderId == order.Id);
                if (cvvOrder == null)
                {
                    throw new Exception(Resources.Language.CcvOrderContext_SaveOperation_OperationNotFoundIdDb);
                }
				
                cvvOrder.OperationCompleted = true;
                // A missing amount anywhere along the chain stores 0.
                cvvOrder.TransactionSum = cvvPaymentClass.EJournal?.TransactionInfo?.TotalAmount?.Value?.ToCurrency() ?? 0;

                if (cvvPaymentClass.EJournal != null)
				{
					// Blobs are appended, not replaced, so saving the same row again adds more
					// child rows, while GetChequesByNumber reads only the first of each.
					cvvOrder.CvvEJournal.Add(new CvvEJournal { Data = cvvPaymentClass.EJournal?.ToXml()?.GetBytes() ?? new byte[] { }});
				}

				cvvOrder.CvvApproveCode = cvvPaymentClass.EJournal?.TransactionInfo?.AuthorisationCode ?? string.Empty;
				// An e-journal without transaction info leaves the payment without a date, as does
				// no e-journal, so GetChequesByNumber skips it.
				cvvOrder.CvvDateTime = cvvPaymentClass.EJournal?.TransactionInfo == null ? (DateTime?)null : DateTime.Parse(cvvPaymentClass.EJournal.TransactionInfo.DateAndTime);
				// The locally generated CvvId is replaced by the terminal's RequestID.
				// ServiceResponse is used when CardServiceResponse is null; if both are null the
				// dereference throws, and the wrapper reports a database error.
				cvvOrder.CvvId = cvvPaymentClass.CardServiceResponse?.RequestID ?? cvvPaymentClass.ServiceResponse.RequestID;
			
				if (cvvPaymentClass.Journal1 != null) cvvOrder.CvvJournal1.Add(new CvvJournal1 { Data = cvvPaymentClass.Journal1?.ToXml()?.GetBytes() ?? new byte[] { } });
				if (cvvPaymentClass.Journal2 != null) cvvOrder.CvvJournal2.Add(new CvvJournal2 { Data = cvvPaymentClass.Journal2?.ToXml()?.GetBytes() ?? new byte[] { } });
				if (cvvPaymentClass.Printer1 != null) cvvOrder.CvvPrinter1.Add(new CvvPrinter1 { Data = cvvPaymentClass.Printer1?.ToXml()?.GetBytes() ?? new byte[] { } });
				if (cvvPaymentClass.Printer2 != null) cvvOrder.CvvPrinter2.Add(new CvvPrinter2 { Data = cvvPaymentClass.Printer2?.ToXml()?.GetBytes() ?? new byte[] { } });

				// Status follows the same CardServiceResponse-then-ServiceResponse fallback as
				// CvvId.
				cvvOrder.CvvStatus = (int)(cvvPaymentClass.CardServiceResponse?.OverallResult ?? cvvPaymentClass.ServiceResponse.OverallResult);

				_instance.SubmitChanges();
            });
        }


		private static ILog Log { get { return PluginContext.Log; } }

		/// <summary>
		/// Нахожим Идентификатор заказа в таблице operation хранится old идентификатор
		/// </summary>
		internal Guid GetOrderIdByRequestId(string oldRequestId)
		{
			// Returns Guid.Empty when no row has this CvvId. A matching row with a null OrderId
			// makes .Value throw, which surfaces as a database error.
			return ExecuteDatabaseOperation(() =>
			{
				Guid id = Guid.Empty;
				var order = _instance.CcvOrder.FirstOrDefault(x => x.CvvId.Equals(oldRequestId));
				if (order != null)
					id = order.OrderId.Value;

				return id;
			});
		}



		/// <summary>
		/// Удаляет все незавершенные операции
		/// </summary>
		public void RemoveAllUnCompletedOperation()
        {
            ExecuteDatabaseOperation(() =>
            {
                // Removes only rows still flagged incomplete, such as those from CreateOperation
                // that never reached SaveOperation or UpdateAfterTicketReprint.
                var work_ccv_orders = _instance.CcvOrder.Where(c => !c.OperationCompleted);
                if (work_ccv_orders.Any())
                {
                    _instance.CcvOrder.DeleteAllOnSubmit(work_ccv_orders);
                    _instance.SubmitChanges();
                }
            });
        }

		/// <summary>
		/// Обновляем информацию в БД - если запрос был вызван из пункта меню - повтор печати и запись в журнале операций
		/// </summary>
		public bool UpdateAfterTicketReprint(CcvPaymentClass cvvPaymentClass, Guid? orderId = null)
		{
			return ExecuteDatabaseOperation(() =>
			{
				Extensions.Debug(PluginContext.Log, "UpdateAfterTicketReprint");

				bool justReprintCheck= false; // true - только печать

				// The first search needs an incomplete row matching both orderId and the response
				// RequestID; a hit means a reprint and returns true. Otherwise the newest
				// incomplete row of any order is completed and false is returned.
				// CardServiceResponse must not be null, because it is read here and again for the
				// status.
				var cvvOrder = _instance.CcvOrder
					.OrderByDescending(x => x.Id).
					FirstOrDefault(r => !r.OperationCompleted && r.OrderId == orderId && r.CvvId.Equals(cvvPaymentClass.CardServiceResponse.RequestID));

				if (cvvOrder == null)
				{
					cvvOrder = _instance.CcvOrder
						.OrderByDescending(x => x.Id).
						FirstOrDefault(r => !r.OperationCompleted);
				}
				else
				{
					justReprintCheck= true;
				}

				if (cvvOrder == null)
				{
					PluginContext.Log.Info("Незавершенных операций не найдено в БД");
					throw new Exception("Незавершенных операций не найдено в БД");
				}

				cvvOrder.OperationCompleted = true;
				cvvOrder.TransactionSum = cvvPaymentClass.EJournal?.TransactionInfo?.TotalAmount?.Value?.ToCurrency() ?? 0;
				cvvOrder.CvvEJournal.Add(new CvvEJournal { Data = cvvPaymentClass.EJournal?.ToXml()?.GetBytes() ?? new byte[] { } });
				cvvOrder.CvvApproveCode = cvvPaymentClass.EJournal?.TransactionInfo?.AuthorisationCode ?? string.Empty;
				// Without a terminal timestamp, the current time is formatted and parsed back in
				// the current culture, so sub-second precision is dropped.
				cvvOrder.CvvDateTime = DateTime.Parse(cvvPaymentClass.EJournal?.TransactionInfo?.DateAndTime ?? DateTime.Now.ToString());
				cvvOrder.CvvId = cvvPaymentClass.CardServiceResponse?.RequestID;

				// Unlike SaveOperation, a child row is always added here, holding an empty array
				// when the source is null.
				cvvOrder.CvvJournal1.Add(new CvvJournal1 { Data = cvvPaymentClass.Journal1?.ToXml()?.GetBytes() ?? new byte[] { } });
				cvvOrder.CvvJournal2.Add(new CvvJournal2 { Data = cvvPaymentClass.Journal2?.ToXml()?.GetBytes() ?? new byte[] { } });
				cvvOrder.CvvPrinter1.Add(new CvvPrinter1 { Data = cvvPaymentClass.Printer1?.ToXml()?.GetBytes() ?? new byte[] { } });
				cvvOrder.CvvPrinter2.Add(new CvvPrinter2 { Data = cvvPaymentClass.Printer2?.ToXml()?.GetBytes() ?? new byte[] { } });

				cvvOrder.CvvStatus = (int)cvvPaymentClass.CardServiceResponse.OverallResult;

				_instance.SubmitChanges();

				return justReprintCheck;
			});
		}

		public CcvOrder GetOperationByCcvId(string ccvId)
		{
			return ExecuteDatabaseOperation(() =>
			{
				// Returns null when no row has this CvvId.
				return (_instance.CcvOrder.FirstOrDefault(e => e.CvvId.Equals(ccvId)));
			});
		}

		public void DeleteOperation(CcvOrder ccvOrder)
		{
			ExecuteDatabaseOperation(() =>
			{
				// The entity must belong to this context's tables, as rows returned by
				// GetOperationByCcvId do; LINQ to SQL refuses to delete a row it does not track.
				_instance.CcvOrder.DeleteOnSubmit(ccvOrder);
				_instance.SubmitChanges();
			});
		}

		public CcvOrder CreateOperation(CcvWorker.Xsd.EnumRequestType requestType, Front.Api.Data.Orders.IOrder order, Guid? paymentItemId, Guid transactionId, bool isDonation)
		{
			return ExecuteDatabaseOperation(() =>
			{
				var session = GetOpenedSession();
				// The new row starts incomplete, with a freshly generated CvvId that SaveOperation
				// or UpdateAfterTicketReprint later replaces with the terminal's RequestID.
				session.CcvOrder.Add(new CcvOrder
				{
					FiskalNumber = isDonation ? 1 : 0,
					OperationCompleted = false,
					OrderId = order.Id,
					PaymentItemId = paymentItemId,
					DateTime = DateTime.Now,
					OrderNumber = order.Number,
					CvvId = GeneratorHelpers.GenerateUniqId(),
					OperationType = (int)requestType,
					TransactionId = transactionId
				});

				_instance.SubmitChanges();

				// Returns the row with the highest Id, which is the row just inserted as long as
				// no other insert lands in between.
				return _instance.CcvOrder.OrderByDescending(x => x.Id).FirstOrDefault();
			});
		}


		/// <summary>
		/// Runs the delegate under the context lock. Any exception, including one already rethrown
		/// by a nested call, is logged with its message and replaced by a new Exception carrying
		/// only the localized ErrorInLocalDataBase text, so callers never see the original type.
		/// </summary>
		public T ExecuteDatabaseOperation<T>(Func<T> func)
		{
			try
			{
				lock (lockShiftControlDBContext)
				{
					return func.Invoke();
				}
			}
			catch (Exception ex)
			{
				Log.ErrorFormat("Database operation failed: {0}", ex.Message);
				throw new Exception(Resources.Language.ErrorInLocalDataBase);
			}
		}

		/// <summary>
		/// Same as the generic overload but returns nothing: the delegate runs under the lock, and
		/// any exception is logged and replaced by the generic localized error.
		/// </summary>
		public void ExecuteDatabaseOperation(Action action)
		{
			try
			{
				lock (lockShiftControlDBContext)
				{
					action.Invoke();
				}
			}
			catch (Exception ex)
			{
				Log.ErrorFormat("Database operation failed: {0}", ex.Message);
				throw new Exception(Resources.Language.ErrorInLocalDataBase);
			}
		}


		#endregion

	}
}
