/*
 * Exposes the generated Android resource constants under the app namespace.
 */
namespace MegaPlayer;

public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant
{
}
