namespace Melnotro.DxpAppServer.TasksService.Classes
{
    /// <summary>
    /// Key/value pair.
    /// </summary>
    public class Part
    {
        /// <summary>
        /// Gets or sets key.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets value.
        /// </summary>
        public string Value { get; set; }
    }
}
