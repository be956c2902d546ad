/*
 * Callback signature for client events: one ClientEventArgs argument, no return value.
 */
namespace ValsaVio.Client
{
  public delegate void ClientEventHandler(ClientEventArgs args);
}
