/*
 * Display row for one provider: its name, decoded host and active flag.
 */
namespace RDCM
{
    public class ProviderItem
    {
        public string Name = "";
        public string Host = "";
        public bool IsActive;
    }
}
