namespace ValsaVio.Client.Network
{
}
