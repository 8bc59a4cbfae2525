/*
 * Computes power results for producing units over a date range and exposes them through Data. The
 * constructor only stores the injected environment, container, metric client and log. LoadData
 * runs LoadEnergyData and then hands the calculator to a callback. ValidatePowerSources filters
 * candidate power sources, and four brushes hold fixed colors for the stop, production, schedule
 * and idle states.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;

using ALNEVIO.RSProduction.Framework.Infrastructure;
using Unity;
using ALNEVIO.RSProduction.Framework.UI.Model;
using Deedle;
using ALNEVIO.RSProduction.Framework.Services;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using ALNEVIO.RSProduction.Framework.UI;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using ContextMenu = System.Windows.Controls.ContextMenu;

#endregion Using Directives

namespace ALNEVIO.RSProduction.Data.Client.Model {
	public partial class PowerCalculator :IPowerCalculator{

        private readonly IEnvironment environment;
        private readonly IUnityContainer container;
        private ConcurrentBag<ProducingUnitPowerData> powerSourceData;
        private List<ProducingUnitPowerData> producingUnitPowerSourceData;
        private PowerResults data;
        public PowerResults Data { get { return data; } }
        private ConcurrentDictionary<Guid, Series<DateTime, double>> priceSerie;
        private ConcurrentDictionary<Guid, Series<DateTime, double>> co2efactorsSerie;
        private Series<DateTime, double> fixedCO2eSerie;
        /// <summary>
        /// Each brush parses its color string once per instance, in a field initializer, so a
        /// malformed string would make construction throw.
        /// </summary>
        private Brush stopStatusBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D12429"));
        private Brush productionStatusBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#008000"));
        private Brush scheduleStatusBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA"));
        private Brush idleStatusBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7A7A7A"));
        private readonly IIOMetricServiceClient ioMetricClient;
        private readonly ILog log;
        
        public PowerCalculator(IEnvironment environment, IUnityContainer container, IIOMetricServiceClient ioMetricClient, ILog log)
        {
            this.environment = environment;
            this.container = container;
            this.ioMetricClient = ioMetricClient;
            this.log = log;
        }

        /// <summary>
        /// Runs synchronously: the callback gets this calculator on the calling thread only after
        /// LoadEnergyData returns, and null is passed for LoadEnergyData's last two arguments.
        /// </summary>
        public void LoadData(DateTime startDate, DateTime endDate, TimeSpan groupByPeriod, bool calculateDetails, Action<IPowerCalculator> callback)
        {
            LoadEnergyData(startDate, endDate, groupByPeriod, calculateDetails, null, null);
            callback(this);
        }

        int daysToLookBack = 10;
        private Series<DateTime, double> spotPriceSerie;
        private double lastEmissonBeforeWindow;
        private double lastPriceBeforeWindow;

        IEnumerable<IRSProxyItem> ValidatePowerSources(IList<IRSProxyItem> powerSources)
        {
            List<IRSProxyItem> validPowerSources = new List<IRSProxyItem>();
            try
            {
                // Members are bound at run time through dynamic, so an item without one of them
                // throws; the catch logs it and still returns the items accepted before that
                // point. A null list throws on enumeration and yields an empty result.
                foreach(dynamic p in powerSources)
                {
                    // An item is kept only if it has a producing unit, at least one of the two
                    // series, and a positive distribution; Distribution 0 excludes it even when
                    // both series exist.
                    if (p.ProducingUnit != null && (p.WattHourSerie != null || p.WattSerie != null) && p.Distribution > 0)
                        validPowerSources.Add(p);
                }
            }
            catch(Exception e)
            {
                log.UnhandledException(e, "ValidatePowerSources");
                
            }
            return validPowerSources;
        }
    }
}
