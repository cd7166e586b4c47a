namespace QuabeRia.Apps.Common.Models.NativeSync
{
    /// <summary>
    /// The address book account row; container is null when none is chosen.
    /// </summary>
    public class ContainerInfoModel
    {
        public ContainerInfoModel(Utils.Container container)
        {
            Name = container?.Name;
        }

        public string Name { get; }
    }
}
