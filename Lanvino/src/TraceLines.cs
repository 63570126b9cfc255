namespace Lanvino
{
}
