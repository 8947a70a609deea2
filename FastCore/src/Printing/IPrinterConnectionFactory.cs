/*
 * Builds the IPrinterConnection for a given Printer; implementers choose which connection kind to
 * return.
 */
using Fast.Core.Data;

namespace Fast.Core.Printing;

public interface IPrinterConnectionFactory
{
    IPrinterConnection Create(Printer printer);
}
