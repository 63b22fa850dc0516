/*
 * Declares an empty Layer type with only a parameterless constructor.
 */
namespace Braretro.XStream.Model.Assets
{
  public class Layer
  {
    public Layer()
    {
    }
  }
}
