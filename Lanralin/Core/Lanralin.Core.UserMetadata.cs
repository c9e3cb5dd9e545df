
/*
 * Two file kinds, Xls and Xml; every other name aliases one of them.
 */
using Lanralin.Core;

namespace Lanralin.Core
{
    public enum UserFileType
    {
        Xls,
        Xml,
        XlsFile = Xls,
        Xlsx = Xls,
        XmlFile = Xml,
        XML = Xml,
        Generic = Xml
    }
}
