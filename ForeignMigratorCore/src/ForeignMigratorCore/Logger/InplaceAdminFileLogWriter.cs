/*
 * Admin file log writer that adds no behaviour and only hands its name and file name to the base
 * constructor.
 */
namespace ForeignMigratorCore.Logger
{
    public class InplaceAdminFileLogWriter : AdminFileLogWriter
    {
        public InplaceAdminFileLogWriter(string name, string fileName) : base(name, fileName) {}
    }
}
