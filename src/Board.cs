/*
 * Holds a board's name, id, host and Category; the id-and-server constructor, which Thread uses,
 * sets Name to an empty string.
 */
using System;

namespace BelmeTia
{
    //スレッド板情報をまとめるクラスです。
    public class Board
    {
        public Board(string name)
        {
            Name = name;
        }

        public Board(String BoardId, String Server)
        {
            Name = "";
            Id = BoardId;
            Host = Server;
        }

        public String Name { get; set; }

        public String Id { get; set; }

        public Category Category { get; set; }

        public String Host { get; set; }


    }
}
