#version 330 core
out vec4 color;

void main() { color = vec4(0.55, 0.42, 0.26, 1.0); }
