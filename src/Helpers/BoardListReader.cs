/*
 * Parses a tab-separated, Shift_JIS-encoded board list into categories and boards, and then
 * answers lookups by board id. The constructor reads the whole file once. A two-field line opens a
 * new category, and a three-field line (host, id, name) is a board attached to the category opened
 * most recently. A category is kept only if it received at least one board, but every board goes
 * into the id map, including boards that appear before any category.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace BelmeTia.Helpers
{
    class BoardListReader
    {
        List<Category> _categories;
        Dictionary<string, Board> _idToBoardMap;

        public BoardListReader(FileInfo fileInfo)
        {
            _categories = new List<Category>();
            _idToBoardMap = new Dictionary<string, Board>();

            using (var sr = new StreamReader(fileInfo.FullName, Encoding.GetEncoding("Shift_JIS")))
            {
                Category currentCategory = null;
                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    // RemoveEmptyEntries drops empty fields from repeated or trailing tabs, so a
                    // line's kind depends only on its non-empty fields; lines with one field or
                    // more than three are ignored.
                    var splits = line.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);

                    if (splits.Length == 2 /* category data */) {

                        // The previous category is saved here, before it is replaced, but only if
                        // it collected at least one board.
                        if (currentCategory != null && currentCategory.Boards.Count > 0)
                        {
                            _categories.Add(currentCategory);
                        }

                        var categoryName = splits[0];

                        if (categoryName != null)
                        {
                            currentCategory = new Category(categoryName);
                        }

                    }
                    else if (splits.Length == 3 /* board data */) {

                        var board = new Board(splits[2]);
                        board.Host = splits[0];
                        board.Id = splits[1];

                        // A later line with the same id overwrites the earlier board in the map,
                        // although both boards stay in their categories.
                        _idToBoardMap[board.Id] = board;

                        if (currentCategory != null)
                        {
                            board.Category = currentCategory;
                            currentCategory.Boards.Add(board);
                        }

                    }
                }

                // Saves the last category, since no following category line exists to trigger the
                // save above.
                if (currentCategory != null && currentCategory.Boards.Count > 0)
                {
                    _categories.Add(currentCategory);
                }
            }
        }

        public Board GetBoardById(string id)
        {
            if (id == null) { return null; }

            if (_idToBoardMap.ContainsKey(id))
            {
                return _idToBoardMap[id];
            }
            else
            {
                return null;
            }
        }

        public IEnumerable<Category> Categories
        {
            get { return _categories; }
        }
    }
}
