/*
 * Exposes three boolean SQLite mapping options kept as child elements of the connection's
 * DriverData XML.
 */
#nullable enable
using LINQPad.Extensibility.DataContext;
using System.Xml.Linq;

namespace LINQPad.Drivers.Sqlite;

class SqliteProps
{
    private readonly IConnectionInfo _cxInfo;
    private readonly XElement _driverData;

    public SqliteProps(IConnectionInfo cxInfo)
    {
        _cxInfo = cxInfo;
        _driverData = cxInfo.DriverData;
    }

    public bool MapDateTimes
    {
        // A missing element reads as false; the setter writes the value into DriverData directly
        // and creates the element if it is absent.
        get => (bool?)_driverData.Element("MapSQLiteDateTimes") ?? false;
        set => _driverData.SetElementValue("MapSQLiteDateTimes", value);
    }

    public bool MapBooleans
    {
        get => (bool?)_driverData.Element("MapSQLiteBooleans") ?? false;
        set => _driverData.SetElementValue("MapSQLiteBooleans", value);
    }

    public bool MapDecimals
    {
        get => (bool?)_driverData.Element("MapSQLiteDecimals") ?? false;
        set => _driverData.SetElementValue("MapSQLiteDecimals", value);
    }
}
