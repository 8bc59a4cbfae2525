/*
 * Properties of the partial BaseConfig class: the messaging dispatcher, model binder, XAML
 * converter, validator, data proxy and data source name. Messaging and ModelBinder have getters
 * only and return the _messageDispatcher and _modelBinder fields as the class sets them.
 */
using DataProxyShared.Interfaces;
using DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.Infrastructure.Event;
using ALNEVIO.RSProduction.Framework.UI.HelperClasses;
using System.Collections.Concurrent;

namespace ALNEVIO.RSProduction.Framework.UI.Model
{
	public abstract partial class BaseConfig
	{
		#region Properties
		public RSMessageDispatcher Messaging
		{
			get
			{
				return _messageDispatcher;
			}
		}

		public IDataProxy DataProxy
		{
			get;
			set;
		}

		public string DataSource
		{
			get;
			set;
		}

		public RSXAMLConverter XAMLConverter
		{
			get { return _xamlConverter; }
			set { _xamlConverter = value; }
		}

		/// <summary>
		/// Default ModelBinder
		/// </summary>
		public RSModelBinder ModelBinder
		{
			get
			{
				return _modelBinder;
			}
		}

		public DataRepositoryShared.Validation.IDataValidator Validator
		{
			get { return _validator; }
			set { _validator = value; }
		}
		#endregion
	}
}
