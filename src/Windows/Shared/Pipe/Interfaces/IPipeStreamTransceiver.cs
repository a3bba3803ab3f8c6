/*
 * Raises OnPipeStreamOpen, passing the PipeCommunication, when a pipe stream opens.
 */
namespace Windows.Shared.Pipe.Interfaces
{
    public interface IPipeStreamTransceiver
    {
        event PipeStreamOpenDelegate OnPipeStreamOpen;
    }
    
    public delegate void PipeStreamOpenDelegate(PipeCommunication pipeStream);
}
