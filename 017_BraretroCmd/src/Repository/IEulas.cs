using System.Collections.Generic;
using Braretro.Cmd.Images;

namespace Braretro.Cmd.Repository
{
    public enum EulaResult
    {
        AcceptedAll,
        DeclinedSome,
    }

    /// <summary>Shows the licence agreements of images before they run.</summary>
    public interface IEulas
    {
        EulaResult Show(IEnumerable<Image> images);
    }

    /// <summary>Puts one image's licence agreement to the user (console or RPC) and returns the answer.</summary>
    public interface IEulaUI
    {
        EulaResult ShowEulaAndWaitForAnwer(string imageName, string eula);
    }
}
