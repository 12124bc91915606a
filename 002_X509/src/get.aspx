<%@ Page Language="C#" Inherits="Get" %>
