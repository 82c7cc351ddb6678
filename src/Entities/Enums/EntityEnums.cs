/*
 * Active or inactive record flag; Inactive is 0 and Active is 1.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace VelnoFen.Worker.Entities.Enums
{
    public enum RecordStatus
    {
        Inactive,
        Active
    }
}
