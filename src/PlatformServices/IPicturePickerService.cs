using System;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.PlatformServices
{
    /// <summary>
    /// Picks an image in two ways: awaiting a path string, or through a callback.
    /// </summary>
    public interface IPicturePickerService
    {
        Task<string> ChooseImage(string newFileName);

        void ChooseImage(string fileName, Action<string> actionChoosed);
    }
}
