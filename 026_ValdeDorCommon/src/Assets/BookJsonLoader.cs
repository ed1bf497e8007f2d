/*
 * Builds a Book by applying its JSON form to a new instance, so each call returns a separate Book.
 */
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Types.Books;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValdeDor.Common.Assets
{
    class BookJsonLoader : JsonLoader<BookJsonLoader, Book, Book.Json>
    {
        /// <summary>
        /// Nothing is awaited, so this runs synchronously, and an exception from Apply is carried
        /// in the returned task.
        /// </summary>
        public override async Task<Book> Load(Book.Json json)
        {
            var book = new Book();
            json.Apply(book);
            return book;
        }

        public override async Task<IEnumerable<Book>> Load(IEnumerable<Book.Json> jsons)
        {
            throw new System.NotImplementedException();
        }
    }
}
