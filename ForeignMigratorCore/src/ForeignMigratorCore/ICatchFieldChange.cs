/*
 * Contract for marking a field name as changed and asking later whether it was.
 */
namespace ForeignMigratorCore
{
    public interface ICatchFieldChange
    {
        void FieldChanged(string fieldName);
        bool IsFieldChanged(string fieldName);
    }
}
