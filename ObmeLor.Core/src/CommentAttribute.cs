/*
 * Attribute that carries one free-text comment, set in the constructor and changeable afterwards.
 */
using System;

namespace ObmeLor.Core
{
    public class CommentAttribute : Attribute
    {

        public string Comment {
            get;
            set;
        }

        public CommentAttribute(string comment)
        {
            Comment = comment;
        }

    }
}
