/*
 * Abstracts loading and saving SaveData, so the core never deals with where it is kept.
 */
namespace DalleVia.Core
{
    public interface IStorage
    {
        SaveData Load();
        void Save(SaveData data);
    }
}
