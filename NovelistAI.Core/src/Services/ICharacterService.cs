/*
 * Contract for characters and the relations between them, both scoped to a project;
 * GetCharacterAsync may return null, and relations are created, listed and deleted separately from
 * characters.
 */
using NovelistAI.Core.Models.Characters;

namespace NovelistAI.Core.Services;

public interface ICharacterService
{
    Task<Character> CreateCharacterAsync(Character character);
    Task<Character?> GetCharacterAsync(Guid id);
    Task<List<Character>> GetProjectCharactersAsync(Guid projectId);
    Task UpdateCharacterAsync(Character character);
    Task DeleteCharacterAsync(Guid id);

    Task<CharacterRelation> CreateRelationAsync(CharacterRelation relation);
    Task<List<CharacterRelation>> GetProjectRelationsAsync(Guid projectId);
    Task DeleteRelationAsync(Guid id);
}
