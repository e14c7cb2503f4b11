namespace DriverLibrary
{
    /// <summary>
    /// Base of the host-facing components that ComponentsManager builds.
    /// </summary>
    public class ComponentBase
    {
        protected bool _connected;

        public string Name { get; set; }

        public virtual bool Connected
        {
            get { return _connected; }
        }
    }
}
