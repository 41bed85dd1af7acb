/*
 * Declares DataType and ModuleEnum with explicit underlying values counting from zero.
 */
namespace alveLix.Services.Models
{
    public enum DataType
    {
        tInt = 0,
        tString = 1,
        tnone = 2
    }

    public enum ModuleEnum
    {
        SQLServer = 0,
        Redis = 1,
        WebApi = 2,
        STS = 3
    }
}
