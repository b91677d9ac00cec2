/*
 * Storage contract for saved personas: list, create, update by id, delete.
 */
using BraroRa.Core.Domain;

namespace BraroRa.Core.Repositories;

public interface IPersonaRepository
{
    IReadOnlyList<Persona> GetAll();

    Persona Create(string name, string text);

    void Update(long id, string name, string text);

    void Delete(long id);
}
