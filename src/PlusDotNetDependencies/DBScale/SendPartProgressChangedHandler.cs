/*
 * Event signature that both scale interfaces use to report part-sending progress.
 */
namespace PlusDotNetDependencies.DBScale
{
    public delegate void SendPartProgressChangedHandler(object sender, SendPartProgressChangedEventArgs arg);
}
