/*
 * Declares an empty internal class that has only a parameterless constructor.
 */
namespace ARAS.TioTestTool
{
  class ReceivedMessage
  {
    public ReceivedMessage()
    {
    }
  }
}
