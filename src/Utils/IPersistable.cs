/*
 * State that is saved into and loaded from a JSONObject, plus an Init method taking no arguments.
 */
using Boomlagoon.JSON;

namespace Princess.Utils
{
    public interface IPersistable
    {
        void Load( JSONObject json );
        void Save( JSONObject json );
        void Init();
    }
}
