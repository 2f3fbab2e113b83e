// Stand-in for the DataBridge library: a queued job and the task backend's answer.
namespace DataBridge.Model.TaskModel
{
    public class MQParam
    {
        public string jzh { get; set; }
        public string patientId { get; set; }
    }

    public class TaskDataResponse
    {
        public MQParam data { get; set; }
    }
}
