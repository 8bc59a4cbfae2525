using DataRepositoryShared;
using Logic.ApplicationException;
using Microsoft.CSharp.RuntimeBinder;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Logic;
using ALNEVIO.RSProduction.OfficeTools.Model;
using ALNEVIO.RSProduction.OfficeTools.Repository;
using ALNEVIO.RSProduction.Data.Client.Proxies;
using System.Windows;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    public partial class PowerCalculator : IPowerCalculator
    {
    }
}
