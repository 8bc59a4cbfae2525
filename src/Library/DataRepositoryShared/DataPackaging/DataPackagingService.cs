using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;

namespace Library.DataRepositoryShared.DataPackaging
{
    /// <summary>
    /// Packs data of the model for transfer; the model creates it with its report cache and log.
    /// </summary>
    public class DataPackagingService
    {
        private readonly IReportModelCache _reportModel;
        private readonly IDataModel _model;
        private readonly ILog _log;

        public DataPackagingService(IReportModelCache reportModel, IDataModel model, ILog log)
        {
            _reportModel = reportModel;
            _model = model;
            _log = log;
        }
    }
}
