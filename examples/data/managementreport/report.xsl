<?xml version="1.0" encoding="utf-8"?>
<!-- Fragments for PriviLin.Template.AddXslTemplate, one per <part>. Graph (1=Count, 3=Sum) -->
<report xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <part title="Documents per type" subtitle="bar chart: count per type">
    <xsl:value-of select="Graph:StartGraph(500, 300, 'Documents per type', 'Type', 'Documents')"/>
    <xsl:value-of select="BarGraph:AddBarGraph(/items/item, 'type', 'Documents', 'SteelBlue', 1)"/>
    <img><xsl:attribute name="src"><xsl:value-of select="Graph:EndGraph()"/></xsl:attribute></img>
  </part>
  <part title="Pages per department" subtitle="pie chart: sum of pages">
    <xsl:value-of select="Graph:StartGraph(400, 300, 'Pages per department', '', '')"/>
    <xsl:value-of select="PieGraph:AddPieGraph(/items/item, 'department', 'Pages', 'Red', 3, 'pages')"/>
    <img><xsl:attribute name="src"><xsl:value-of select="Graph:EndGraph()"/></xsl:attribute></img>
  </part>
  <part title="Top departments" subtitle="table: documents per department, top 2">
    <table border="1">
      <xsl:for-each select="Table:NodeTable(/items/item, 'department', 1, 2)">
        <tr><td><xsl:value-of select="label"/></td><td><xsl:value-of select="value"/></td></tr>
      </xsl:for-each>
    </table>
  </part>
  <part title="Numbers" subtitle="">
    <p>Documents: <xsl:value-of select="Numbers:GetNumber(/items/item, 'pages', 1)"/>,
      pages: <xsl:value-of select="Numbers:GetNumber(/items/item, 'pages', 3)"/>,
      average: <xsl:value-of select="Numbers:GetNumber(/items/item, 'pages', 2)"/>,
      most: <xsl:value-of select="Numbers:GetNumber(/items/item, 'pages', 5)"/></p>
  </part>
</report>
